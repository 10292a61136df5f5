/*
 * Checks the start page's inputs and starts runs from them. Start_Click reads the vCenter lines
 * through VcLines and hands off by mode to StartVcu, StartAd or StartEsxi, or else confirms and
 * starts a run itself. Each start path shown ends in StartRun, which gets a RunChoices and a
 * dictionary of script parameters. Start_Click and StartAd move the vCenter to the front of the
 * recent list in settings, which is capped at twelve. StartEsxi reads the host tree again before
 * anything starts. ShowReadyAd fills the readiness rows for the Ad job, and Browse_Click stores a
 * chosen script path in settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Dordatra.Engine;
using Dordatra.Model;

namespace Dordatra
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds one row per item the Ad job needs. Each Row call takes the condition that makes
        /// the item ready, a heading and the sentence shown with it. The vCenter counts as ready
        /// only when exactly one line was entered: zero lines show "Not entered yet.", and two or
        /// more ask for one.
        /// </summary>
        private void ShowReadyAd(List<string> vcs, bool pwsh, bool live)
        {
            Row(vcs.Count == 1, "vCenter.", vcs.Count == 0 ? "Not entered yet." :
                vcs.Count > 1 ? "Enter one; these scripts take one vCenter." : vcs[0] + ".");
            string target;
            if (AdHosts)
            {
                // The hosts item is ready when All hosts is ticked or a cluster is typed. If both
                // are set, the All hosts wording wins.
                string cluster = AdClusterBox.Text.Trim();
                Row((AdAllHosts.IsChecked == true) || cluster.Length > 0, "Hosts.",
                    AdAllHosts.IsChecked == true ? "Every host in the vCenter."
                    : cluster.Length > 0 ? "Every host in cluster " + cluster + "." : "Enter the cluster.");
            }
            else
            {
                // Rule names come from AdRuleNames. The item is ready when at least one name comes
                // back, and the names are shown joined with commas.
                List<string> rules = AdRuleNames(AdRulesBox.Text);
                Row(rules.Count > 0, "Rules.", rules.Count == 0 ? "Not entered yet."
                    : string.Join(", ", rules) + ".");
            }
            target = AdImageBox.Text.Trim();
            Row(target.Length > 0, "Image profile.", target.Length > 0 ? target + "." : "Not entered yet.");
            // The script row is ready only while the file at CurrentScript exists, so a moved or
            // deleted script turns it back to "Not found".
            Row(File.Exists(CurrentScript), "The script.", File.Exists(CurrentScript)
                ? Path.GetFileName(CurrentScript) + " is found and runs unchanged."
                : "Not found. Use Change… to point at it.");
            // Sign-in is always marked ready, and its last argument is the negation of live. The
            // Apply row below is added only for a live run, is never marked ready, and gets true
            // in that position.
            Row(true, "Sign-in.", "Typed in this tool's sign-in box when the script asks. Passwords are handed over encrypted, never saved or logged.", !live);
            if (live)
                Row(false, "Apply.", AdHosts ? "Host image associations will be changed. You are asked once more before it starts."
                                             : "Rules will get new revisions. You are asked once more before it starts.", true);
        }

        /// <summary>
        /// If the current script file exists, the dialog opens in its folder; otherwise it opens in
        /// the scripts folder if that folder exists. Cancelling returns before settings are
        /// touched. A chosen path is stored for this tool and AdJob, written to disk, and then
        /// shown by ShowScript.
        /// </summary>
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new() { Filter = "PowerShell script (*.ps1)|*.ps1|All files|*.*", Title = "Where is the " + tool!.Name + " script?" };
            if (File.Exists(CurrentScript)) dialog.InitialDirectory = Path.GetDirectoryName(CurrentScript);
            else if (Directory.Exists(Settings.ScriptsFolder)) dialog.InitialDirectory = Settings.ScriptsFolder;
            if (dialog.ShowDialog(this) != true) return;
            settings.SetScript(tool!, AdJob, dialog.FileName);
            settings.Save();
            ShowScript();
        }

        /// <summary>
        /// TrimEntries also strips the '\r' left by Windows line endings, so "vc1\r\n\r\nvc2" gives
        /// ["vc1", "vc2"] and blank lines are dropped.
        /// </summary>
        List<string> VcLines() => VcBox.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                            .Where(s => s.Length > 0).ToList();

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            // Vcu mode is dispatched before any check of the vCenter box, so it starts even when
            // the box is empty.
            if (Vcu) { StartVcu(LiveRadio.IsChecked == true); return; }
            List<string> vcs = VcLines();
            if (vcs.Count == 0) { MessageBox.Show(this, "Enter the vCenter to work in.", "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Information); VcBox.Focus(); return; }
            // A patching script connects to one vCenter, so more than one entry is refused before
            // any confirmation.
            if (tool!.Kind == ToolKind.Patching && vcs.Count > 1) { MessageBox.Show(this, "This script connects to one vCenter at a time. Enter one; when a cluster finishes you can move to another.", "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            bool live = LiveRadio.IsChecked == true;
            if (Ad) { StartAd(vcs, live); return; }
            if (Esxi) { StartEsxi(vcs[0], live); return; }
            // Only tools other than Ad and Esxi reach this point. A live run needs an explicit
            // Yes, and No is the default button, so Enter cancels. The warning wording depends on
            // the tool kind, and the "fw" tool mentions staged firmware.
            if (live)
            {
                string text = tool.Kind == ToolKind.ClusterImage
                    ? "This sets a new desired image on every cluster you pick. Hosts are not remediated."
                    : "This is a LIVE run. Hosts in the clusters you pick go into Maintenance mode and restart"
                      + (tool.Id == "fw" ? ", with their staged firmware accepted." : " onto the new image.");
                if (MessageBox.Show(this, text + "\n\nStart the live run on " + vcs[0] + "?", "Live run", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            }

            // AtOnce is ClustersAtOnce only for a tool marked Parallel; any other tool runs one
            // cluster at a time.
            RunChoices choices = new()
            {
                VCenters = vcs,
                Live = live,
                SingleHost = SingleRadio.IsChecked == true,
                AtOnce = tool.Parallel ? ClustersAtOnce : 1,
            };
            // Each vCenter is removed and then inserted at the front, so the list never holds a
            // duplicate. For example, [a, b, c] with b entered becomes [b, a, c]. With several
            // entries, the last one entered ends up first.
            foreach (string v in vcs)
            {
                settings.RecentVCenters.Remove(v);
                settings.RecentVCenters.Insert(0, v);
            }
            // Anything past the twelfth entry, the oldest, is dropped before saving.
            if (settings.RecentVCenters.Count > 12) settings.RecentVCenters.RemoveRange(12, settings.RecentVCenters.Count - 12);
            settings.Save();
            var ps = new Dictionary<string, string>();
            // Only a cluster image dry run gets WhatIf; every other run starts with an empty
            // parameter dictionary.
            if (tool.Kind == ToolKind.ClusterImage && !live) ps["WhatIf"] = "true";
            StartRun(choices, ps);
        }

        /// <summary>
        /// FIND THE HOSTS, then show what they are and only then start. The tool is a
        /// window on a vCenter, so the tick boxes it already read are used; the little
        /// read it makes still names a host that has left its cluster since, and it
        /// drops hosts already on the image unless the operator asked for them.
        /// The checkboxes do not move while this is happening.
        /// </summary>
        private async void StartEsxi(string vc, bool live)
        {
            // StartEsxi is async void, so this flag stops a second press from starting another
            // read while one is in flight.
            if (esxiChecking) return;
            // The tree must have been read from this same vCenter, compared without regard to
            // case; otherwise the ticks belong to another server.
            if (scopeRoots.Count == 0 || !vc.Equals(scopeServer, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Connect to " + vc + " first, then tick what to patch.",
                    "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            List<WorkUnit> ticked = ScopeUnits();
            if (ticked.Count == 0)
            {
                MessageBox.Show(this, "Tick a datacenter, a cluster, or single hosts to patch.",
                    "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // These values are captured now so they can be compared with the page after the await.
            // A change in between stops the start.
            bool associate = EsxiAssociate, restart = EsxiRestart;
            string image = EsxiImageBox.Text.Trim();
            if (associate && image.Length == 0)
            {
                MessageBox.Show(this, "Enter the image profile the hosts are to be associated with, or choose Restart only.",
                    "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Information);
                EsxiImageBox.Focus();
                return;
            }
            if (associate && image.IndexOfAny(new[] { ',', '*', '?', '[', ']' }) >= 0)
            {
                MessageBox.Show(this, "Enter one exact image profile name, without commas or wildcards.",
                    "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (associate)
            {
                // The association step uses the rules tool's "hosts" script. Its absence is caught
                // here, before any host is read.
                string? rulesScript = settings.ScriptFor(Tools.All.First(t => t.Id == "rules"), "hosts");
                if (!File.Exists(rulesScript))
                {
                    MessageBox.Show(this, "The host association script (Set-BulkVMHostAutoDeployImage.ps1) was not found in the tool's scripts folder.",
                        "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            // THE HOSTS, AGAIN, BEFORE ANYTHING STARTS. The tree was read at Connect;
            // a host in it might have moved, been put into maintenance, or come off
            // the image since. Nothing the scripts are handed is decided until this
            // read has come back, read-only and exclusive.
            List<string> leftOut = new();
            List<string> gone = new();
            string readVerdict = "";                       // what the scripts are told
            IReadOnlyList<LookupRow>? readRows = null;
            // Only a restart job reads the hosts again. For an association-only job, readRows
            // stays null, and leftOut and gone stay empty.
            if (restart)
            {
                // The snapshot of ticked hosts is taken before ScopeTakeRows can untick any of
                // them, so the hosts it drops can be listed afterwards.
                List<ScopeNode> before = scopeRoots.SelectMany(v => v.Hosts).Where(h => h.Ticked).ToList();
                esxiChecking = true;
                StartBandButton.IsEnabled = StartButton.IsEnabled = false;
                StartView.IsEnabled = false;
                BandStatus.Text = "CHECKING EVERY TICKED HOST AGAINST THE IMAGE  ·  NOTHING HAS STARTED";
                Dordatra.Engine.LookupResult look;
                try
                {
                    using CancellationTokenSource limit = new(TimeSpan.FromMinutes(5));
                    look = await Lookup.Run(LookupEngine, "tree", vc, scopeSignIn, scopeTrust, settings.LookupModules,
                        settings.LookupCredential, limit.Token);
                    if (!look.Ok && limit.IsCancellationRequested)
                        look = Dordatra.Engine.LookupResult.Fail("the vCenter did not answer within 5 minutes");
                }
                finally
                {
                    esxiChecking = false;
                    StartView.IsEnabled = true;
                    StartBandButton.IsEnabled = StartButton.IsEnabled = true;
                    if (startMode) ShowStartBand();
                }
                if (!startMode || !Esxi) return;                   // the tool moved on while the vCenter answered
                if ((EsxiImageBox.Text.Trim() != image) || EsxiAssociate != associate || EsxiRestart != restart)
                {
                    MessageBox.Show(this, "The image or the job was changed while the hosts were being read, so nothing was started. Check the page and press Start again.",
                        "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // With a failed read, the operator may still start from the Connect-time tree; No
                // is the default. The choice is recorded in readVerdict for the run's notes.
                if (!look.Ok)
                {
                    if (MessageBox.Show(this, $"The hosts could not be read again from {vc} just now:\n\n{look.Error}\n\n"
                        + "Without that read the tool only has what it read when you connected, so it cannot be sure which hosts are already on the image.\n\nStart anyway, from what was read then?",
                        "CP Midrange Patching Tool", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                    readVerdict = "The hosts could NOT be read again just before the start (" + look.Error!.TrimEnd(' ', '.')
                        + "). You chose to start from what was read at Connect. No host could be checked against the image again, and no cluster's resources could be judged.";
                }
                else
                {
                    readRows = look.Rows;
                    // ScopeTakeRows applies the fresh rows to the tree and returns the hosts no
                    // longer in their cluster. The units are then rebuilt from the updated ticks.
                    gone = ScopeTakeRows(look.Rows);
                    ShowScopeTicks();
                    // These are hosts ticked before the read that are now unticked and already on
                    // the image, named like "esx01 (ClusterA)".
                    leftOut = before.Where(h => !h.Ticked && h.Done).Select(h => h.Name + " (" + h.Parent?.Name + ")").ToList();
                    ticked = ScopeUnits();
                    // This is true when some still-ticked host is already on the image. When
                    // nothing was left out, that picks "no ticked host was left out." over "every
                    // ticked host still needs the image."
                    bool allOnTheImage = scopeRoots.SelectMany(v => v.Hosts).Any(h => h.Ticked && h.Done);
                    readVerdict = $"Read from {vc} just before the start: " + (leftOut.Count > 0
                        ? $"{leftOut.Count} ticked host{(leftOut.Count == 1 ? " is" : "s are")} already on the image and {(leftOut.Count == 1 ? "was" : "were")} left out: " + string.Join(", ", leftOut) + "."
                        : allOnTheImage ? "no ticked host was left out." : "every ticked host still needs the image.") + (gone.Count > 0 ? " No longer in their cluster, left out: " + string.Join(", ", gone) + "." : "");
                    // If every ticked host was dropped, up to twenty of them are listed with a
                    // count of the rest, and nothing starts.
                    if (ticked.Count == 0)
                    {
                        MessageBox.Show(this, $"Read from {vc} just now: every host you ticked is already on its image, so there is nothing to patch.\n\n"
                            + string.Join("\n", leftOut.Take(20).Select(x => "  " + x)) + (leftOut.Count > 20 ? $"\n  and {leftOut.Count - 20} more" : "")
                            + "\n\nTo restart a host that is already on the image all the same, tick \"Let me tick them anyway\" under the tree and tick it.",
                            "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }
            }
            // These hosts are still ticked though already on the image. They are listed in the
            // confirmation and noted as warnings after the start.
            List<string> forced = scopeRoots.SelectMany(v => v.Hosts).Where(h => h.Ticked && h.Done).Select(h => h.Name).ToList();
            // Each list in the confirmation shows at most twelve names. The left-out and forced
            // lists add "and N more"; the gone list is cut at twelve without a count.
            string far = leftOut.Count > 0 ? $"\n\nLeft alone, already on the image (read from {vc} just now): " + string.Join(", ", leftOut.Take(12)) + (leftOut.Count > 12 ? $" and {leftOut.Count - 12} more" : "") + "." : "";
            string redo = forced.Count > 0 ? $"\n\n{forced.Count} of these hosts {(forced.Count == 1 ? "is" : "are")} ALREADY on the image and will be restarted again, because \"Let me tick them anyway\" is ticked: " + string.Join(", ", forced.Take(12)) + (forced.Count > 12 ? $" and {forced.Count - 12} more" : "") + "." : "";
            string note = far + redo + (gone.Count > 0 ? "\n\nNo longer in their cluster, left out: " + string.Join(", ", gone.Take(12)) + "." : "");
            bool single = SingleRadio.IsChecked == true;
            // What the vCenter reports a host can use.
            Dordatra.Model.Capacity.Found shortR = ShortOfResources(readRows ?? Array.Empty<Dordatra.Engine.LookupRow>(), ticked, restart && readRows != null);

            if (live && !restart)
            {
                // Units that are not whole clusters are flagged, because the association applies
                // to every host in each listed cluster.
                string list = string.Join("\n", ticked.Take(14).Select(u => "  " + u.Cluster + (u.Whole ? "" : "  (the whole cluster: the association script works on clusters, not single hosts)")));
                string more = ticked.Count > 14 ? $"\n  and {ticked.Count - 14} more clusters" : "";
                if (MessageBox.Show(this, "Set the Autodeploy image association of every host in these clusters to " + image + "?\n\n" + list + more
                                   + "\n\nNo host restarts or enters Maintenance mode.", "Apply", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            }
            else if (live)
            {
                // REMEDIATION, and it RESTARTS HOSTS

                string list = string.Join("\n", ticked.Take(14).Select(u => "  " + u.Cluster + ": " + u.Words));
                string more = ticked.Count > 14 ? $"\n  and {ticked.Count - 14} more clusters" : "";
                // The warning is the concatenation of these parts in order: the job text, up to
                // fourteen clusters, the host notes, the resource shortfall from ShortWords, and
                // the concurrency line.
                string[] lookBehind =
                {
                    (associate
                        ? "This is a LIVE run. For each cluster the hosts' Autodeploy image association is first set to " + image + "; then these hosts go into Maintenance mode and restart:\n\n"
                        : "This is a LIVE run. These hosts go into Maintenance mode and restart onto the new image:\n\n"),
                    list + more,
                    note,
                    ShortWords(shortR, vc, single),
                    $"\n\nUp to {ClustersAtOnce} clusters run at the same time, each in its own copy of the script. A fault stops that cluster only.\n\nStart the live run?"
                };
                if (MessageBox.Show(this, string.Concat(lookBehind), "Live run", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            }

            // The connected vCenter comes first, followed by any other vCenters named by the
            // units, deduplicated without regard to case. For example, "VC1" with units on vc1 and
            // VC2 gives [VC1, VC2].
            List<string> vcs = new() { vc };
            vcs.AddRange(ticked.Select(u => u.VCenter).Where(v => !v.Equals(vc, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase));
            // pendingUnits is set before StartRun is called. It holds the units as they stand
            // after the fresh read.
            pendingUnits = ticked;
            StartRun(new RunChoices { VCenters = vcs, Live = live, SingleHost = single, AtOnce = ClustersAtOnce,
                Associate = associate, Restart = restart, Image = image }, new Dictionary<string, string>());
            // Notes are added after StartRun, and only while a model exists. They carry the read
            // verdict, the resource finding and the forced restarts.
            if (readVerdict.Length > 0) model?.Note(readVerdict, "you");                 // what the read just before the start found
            NoteShort(shortR, vc, single, live);
            if (forced.Count > 0) model?.Note("Already on the image and restarted again by your choice (\"Let me tick them anyway\"): " + string.Join(", ", forced) + ".", "warn");
        }

        /// <summary>
        /// A confirmation is asked for only when apply is true; a dry run starts straight away.
        /// </summary>
        private void StartAd(List<string> vcs, bool apply)
        {
            if (vcs.Count > 1) { MessageBox.Show(this, "These scripts take one vCenter. Enter one.", "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // AdParams returns null arguments together with the sentence that explains what is
            // missing; the run is refused with that sentence.
            var (args, problem, target) = AdParams(vcs[0], apply);
            if (args == null) { MessageBox.Show(this, problem, "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (apply)
            {
                // For rules, the comma-separated DeployRules value is shown one rule per line. For
                // hosts, a target of "All hosts" is worded as the whole vCenter.
                string what = !AdHosts
                    ? $"Point these rules at {args["ImageProfileName"]}?\n\n{args["DeployRules"].Replace(",", "\n")}\n\nEach gets a new active revision; the old one stays, inactive. No host restarts."
                    : $"Change the Autodeploy image association of every host in {(target == "All hosts" ? "the vCenter" : "cluster " + target)} to {args["ImageProfileName"]}?\n\nNo host restarts or enters Maintenance mode.";
                if (MessageBox.Show(this, what + "\n\nvCenter: " + vcs[0], "Apply", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            }
            settings.RecentVCenters.Remove(vcs[0]);
            settings.RecentVCenters.Insert(0, vcs[0]);
            if (settings.RecentVCenters.Count > 12) settings.RecentVCenters.RemoveRange(12, settings.RecentVCenters.Count - 12);
            settings.Save();
            // The AdParams dictionary is passed as the script parameters, and ImageProfileName is
            // copied into RunChoices.Image.
            StartRun(new RunChoices { VCenters = vcs, Live = apply, Job = AdJob, Target = target, Image = args["ImageProfileName"] }, args);
        }
    }
}
