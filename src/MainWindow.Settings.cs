/*
 * Keeps the run screen's text in line with the chosen tool, mode and inputs. It covers the script
 * line, the start band, the Dry run / Live badge and the ready checklist. Inputs_Changed is the
 * common entry point for edits. It refreshes the scope, the start band and the checklist in that
 * order. ShowScript also ends by rebuilding the checklist. ShowReady clears ReadyHost and then
 * adds rows through Row, one row per condition. The vCenter upgrade tool and the Autodeploy tool
 * have their own checklist builders; the other tools share the general path. Wording follows the
 * tool's kind and id, and for the Autodeploy tool it also follows the job that is chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dordatra.Engine;
using Dordatra.Model;
using DordatraColor = System.Windows.Media.Color;
using DordatraTextBox = System.Windows.Controls.TextBox;
using DordatraButton = System.Windows.Controls.Button;
using DordatraOption = System.Windows.Controls.RadioButton;
using DordatraComboBox = System.Windows.Controls.ComboBox;
using MouseCursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace Dordatra
{
    public partial class MainWindow
    {
        /// <summary>
        /// Describes where the script is and whether it exists, and enables or disables both start
        /// buttons to match.
        /// </summary>
        private void ShowScript()
        {
            bool exists = File.Exists(CurrentScript);
            bool rooted = Path.IsPathRooted(CurrentScript);
            // A script counts as part of the kit only if it exists and its folder matches the
            // settings' scripts folder, ignoring case.
            bool inKit = exists && string.Equals(Path.GetDirectoryName(CurrentScript), Model.Settings.ScriptsFolder, StringComparison.OrdinalIgnoreCase);
            // A kit script is shown as scripts\name. A missing relative path is shown as "Not
            // set", while its state line still names the path.
            ScriptPath.Text = inKit ? Path.Combine("scripts", Path.GetFileName(CurrentScript))
                : exists || rooted ? CurrentScript : "Not set";
            ScriptPath.ToolTip = exists ? CurrentScript : null;
            ScriptState.Text = inKit ? "Found in this tool's own scripts folder. It runs unchanged."
                : exists ? "Found. It runs unchanged."
                : rooted ? "Not found. Use Change… to choose where the script is."
                : CurrentScript + " is not in the tool's scripts folder. Use Change… to choose where it is.";
            ScriptState.Foreground = exists ? App.B("Green") : App.B("Red");
            // Both start buttons depend only on the file existing; nothing else here can enable
            // them.
            StartButton.IsEnabled = StartBandButton.IsEnabled = exists;
            ShowReady();
        }

        private void ShowStartBand()
        {
            // Outside start mode the band shows a run in progress, and this method must not
            // overwrite it.
            if (!startMode) return;
            bool live = LiveRadio.IsChecked == true;
            bool setImage = tool.Kind == ToolKind.ClusterImage;
            BandStatus.Text = "NOT STARTED  ·  NOTHING CHANGES UNTIL YOU START";
            BandDot.Fill = App.B("Dim");
            // "rules" is the Autodeploy tool's id, and its headline follows the chosen job. Any id
            // not listed falls to the ESXi patching headline.
            Headline.Text = tool.Id switch
            {
                "vcu" => "Ready to upgrade vCenters",
                "image" => "Ready to set cluster images",
                "fw" => "Ready to upgrade UCS firmware",
                "rules" when !AdHosts => "Ready to update Autodeploy rules",
                "rules" => "Ready to update host image associations",
                _ => "Ready to patch ESXi hosts",
            };
            SubText.Text = tool.Blurb;
            SubText.Visibility = Visibility.Visible;
            // The generic labels are set first. The vCenter upgrade block and the Autodeploy block
            // below overwrite them, so the last block that matches wins.
            StartBandButton.Content = live ? (setImage ? "Set the image…" : "Go live…") : (setImage ? "Start the plan" : "Start the dry run");
            // The lower start button always copies the band button's label, so the two never
            // disagree.
            StartButton.Content = StartBandButton.Content;
            RunHint.Text = setImage
                ? (live ? "Stages the desired image on the clusters you pick. No host is remediated." : "Runs the script with -WhatIf: it shows what it would set and changes nothing.")
                : (live ? "Hosts go into Maintenance mode and restart" + (tool.Id == "fw" ? " with their staged firmware accepted." : " onto the new image.")
                        : "A dry run reads everything and changes nothing.");
            // For a live upgrade the label reads Resume… when Resume is ticked and Upgrade…
            // otherwise.
            if (Vcu)
            {
                StartBandButton.Content = live ? (VcuResume.IsChecked == true ? "Resume…" : "Upgrade…") : "Start the dry run";
                StartButton.Content = StartBandButton.Content;
                RunHint.Text = live
                    ? (VcuOnce
                        ? "Shuts down the whole group for one snapshot at the start, then patches the vCenters one after another, with the group checked before each."
                        : "Shuts down the whole group for a snapshot each round, then patches one vCenter.")
                      + " Needs a passing dry run of the same list and ISO in the last 24 hours."
                    : "Every read-only check, then a verdict. Turns SSH on for the checks and off again; nothing else changes.";
            }
            if (Ad)
            {
                // The host job only reassociates images; it does not remediate anything, so "live" is Apply.
                StartBandButton.Content = live ? "Apply…" : "Start the preview";
                StartButton.Content = StartBandButton.Content;
                RunHint.Text = live
                    ? (AdHosts
                        ? "Changes each host's image association and checks it. A failed host does not stop the rest."
                        : "Changes the rules one at a time, checking each before the next. The first failure stops it.")
                    : "Preview is the script's default: it reads everything and changes nothing.";
            }
            // Before a run starts, the step strip and counts are hidden and only the mode badge is
            // shown.
            Strip.Visibility = Visibility.Collapsed;
            BandCounts.Visibility = Visibility.Collapsed;
            ModeBadge.Visibility = Visibility.Visible;
            SetModeBadge(live, false);
        }

        /// <summary>The little Dry run / Live badge. Red while a live run is unfinished.</summary>
        private void SetModeBadge(bool live, bool done)
        {
            bool setImage = tool.Kind == ToolKind.ClusterImage;
            // Upgrade uses UPGRADE/DRY RUN, Autodeploy uses APPLY/PREVIEW, cluster image uses
            // SETTING IMAGE/PLAN ONLY, and all other tools use LIVE/DRY RUN.
            string word = Vcu
                ? (live ? "UPGRADE" : "DRY RUN")
                : (Ad ? (live ? "APPLY" : "PREVIEW") : (live ? (setImage ? "SETTING IMAGE" : "LIVE") : (setImage ? "PLAN ONLY" : "DRY RUN")));
            ModeText.Text = done ? word + " · FINISHED" : word;
            if (live && !done)
            {
                ModeBadge.Background = App.B("Red");
                ModeBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFE, 0xCD, 0xD3));
                ModeText.Foreground = System.Windows.Media.Brushes.White;
                ModeDot.Fill = System.Windows.Media.Brushes.White;
            }
            else if (done)
            {
                ModeBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
                ModeBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF));
                ModeText.Foreground = App.B("Dim");
                ModeDot.Fill = App.B("Dim");
            }
            else
            {
                ModeBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x29, 0xFB, 0xBF, 0x24));
                ModeBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x66, 0xFB, 0xBF, 0x24));
                ModeText.Foreground = App.B("AmberInk");
                ModeDot.Fill = App.B("Amber");
            }
        }

        /// <summary>
        /// How many selected clusters run at once: ClustersAtOnce, never less than one.
        /// </summary>
        private int AtOnceChoice => ClustersAtOnce;

        /// <summary>
        /// Zero or less means no limit. For example, 1 gives "one cluster at a time" and 4 gives
        /// "up to 4 clusters at the same time".
        /// </summary>
        private string AtOnceWords(int n) => n > 0
            ? (n == 1 ? "one cluster at a time" : $"up to {n} clusters at the same time")
            : "every cluster you tick at the same time";

        private void Inputs_Changed(object sender, RoutedEventArgs e)
        {
            // Input events can fire before the window has finished loading; until the start band
            // and checklist host exist there is nothing to refresh.
            if (!IsInitialized || StartBandButton == null || ReadyHost == null) return;
            if (Vcu && VcuLivePanel != null) ShowVcuState();
            if (AdClusterBox != null && AdAllHosts != null)
            {
                // Ticking Every host turns off the cluster box and its picker and fades them to
                // 0.4 opacity, matching AdParams, which then ignores the cluster.
                bool on = AdAllHosts.IsChecked != true;
                AdClusterBox.IsEnabled = AdClusterBoxPick.IsEnabled = on;
                AdClusterBox.Opacity = AdClusterBoxPick.Opacity = on ? 1.0 : 0.4;
            }
            ShowScopeState();
            ShowStartBand();
            ShowReady();
        }

        /// <summary>
        /// Appends one checklist row to ReadyHost: a green dot if ok is true, amber if not, then a
        /// bold lead and a dim text.
        /// </summary>
        private void Row(bool ok, string lead, string text, bool last = false)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, last ? 0 : 10) };
            var dot = new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = ok ? App.B("Green") : App.B("Amber"), Margin = new Thickness(0, 6, 11, 0), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            var t = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 13, LineHeight = 18 };
            t.Inlines.Add(new System.Windows.Documents.Run(lead + " ") { FontWeight = FontWeights.Bold });
            t.Inlines.Add(new System.Windows.Documents.Run(text) { Foreground = App.B("Dim") });
            row.Children.Add(t);
            ReadyHost.Children.Add(row);
            // Every row except the last is followed by a one-pixel rule. The last row also has no
            // bottom margin, so the list ends flush.
            if (!last) ReadyHost.Children.Add(new System.Windows.Shapes.Rectangle { Height = 1, Fill = App.B("Line"), Margin = new Thickness(0, 0, 0, 10) });
        }

        private void ShowReady()
        {
            if (ReadyHost == null || VcBox == null) return;
            // The list is rebuilt from scratch on every call, so rows are never added twice.
            ReadyHost.Children.Clear();
            // Shown only when no test harness is attached, so a saved LookupCredential never goes
            // unnoticed in real use.
            if (settings.LookupCredential.Length > 0 && test == null)
                Row(false, "Test setting.", "toolkit.json holds the test setting LookupCredential: Connect, the pick lists and the DRS step sign in with that saved sign-in file, not with what you type. Remove it for real use.");
            var vcs = VcLines();
            bool setimg = tool.Kind == ToolKind.ClusterImage;
            bool pw = UsePwsh;
            bool live = LiveRadio.IsChecked == true;
            // The Autodeploy and vCenter upgrade checklists are built entirely by their own
            // methods and return early, so none of the rows below apply to them.
            if (Ad)
            {
                ShowReadyAd(vcs, pw, live);
                return;
            }
            if (Vcu)
            {
                ShowReadyVcu(pw, live);
                return;
            }
            if (Esxi)
            {
                // The vCenter and the chosen parts live on this screen, so they are the ready list.
                bool haveScope = scopeRoots.Count > 0 && vcs.Count == 1 && vcs[0].Equals(scopeServer, StringComparison.OrdinalIgnoreCase);
                var units = haveScope ? ScopeUnits() : new List<WorkUnit>();
                Row(haveScope, "vCenter.", vcs.Count == 0 ? "Not entered yet."
                    : haveScope ? ScopeCounts()
                    : "Not connected yet: use Connect.");
                // Lists at most six clusters. With eight ticked, six are named, followed by "; and
                // 2 more".
                Row(units.Count > 0, "What to patch.", units.Count == 0 ? "Nothing ticked yet."
                    : string.Join("; ", units.Take(6).Select(u => u.Cluster + " (" + (u.Whole ? "whole cluster" : u.Hosts.Count + " of " + u.HostsInCluster + " hosts") + ")"))
                      + (units.Count > 6 ? $"; and {units.Count - 6} more" : "") + ".");
            }
            else
            {
                // Cluster image runs accept several vCenters; every other tool needs exactly one.
                Row(vcs.Count > 0 && (setimg || vcs.Count == 1), setimg ? "vCenters." : "vCenter.",
                    vcs.Count == 0 ? "Not entered yet."
                            : !setimg && vcs.Count > 1 ? "Enter one; this script works in one vCenter at a time."
                            : string.Join(", ", vcs) + ".");
            }
            Row(File.Exists(CurrentScript), "The script.",
                File.Exists(CurrentScript) ? Path.GetFileName(CurrentScript) + " is found and runs unchanged." : "Not found. Use Change… to point at it.");
            // A null result from Pwsh means PowerShell 7 was not found. The row is a warning and
            // does not block the run.
            if (Engine.ScriptRun.Pwsh() == null)
                Row(false, "PowerShell.", "PowerShell 7 is not installed on this machine, so Windows PowerShell 5.1 is used." + (tool.Id == "fw" ? " Hosts managed by Intersight need PowerShell 7." : ""));
            if (Esxi)
            {
                string image = EsxiImageBox.Text.Trim();
                // The row is green unless host association is chosen with no image profile. For
                // example, restart without association reads "Restart only.".
                Row(!EsxiAssociate || image.Length > 0, "What to do.", (!EsxiRestart ? "Host association only" : (!EsxiAssociate ? "Restart only" : "Host association, then restart"))
                    + (EsxiAssociate ? (image.Length > 0 ? ", to " + image + "." : ". Enter the image profile.") : "."));
            }
            if (tool.Parallel)
            {
                Row(true, "Clusters at once.", $"Up to {ClustersAtOnce} at the same time, each in its own copy of the script; the rest wait their turn. A fault stops that cluster only.");
                if (!settings.DrsCheck) Row(false, "DRS check.", "The DRS check is switched off in toolkit.json (\"DrsCheck\": false). DRS, its rules and its VM overrides are not checked or changed by the tool; the script runs as it would by hand.");
                if (settings.DrsCheck)
                {
                    // The DrsFake warning appears only without a test harness. Its wording depends
                    // on whether DrsFakeNow is in effect for the current script.
                    if (settings.DrsFake.Length > 0 && test == null)
                        Row(false, "DRS test setting.", (DrsFakeNow.Length > 0 ? "TEST SETTING: with the stand-in test script, DRS is read from a stand-in file (DrsFake in toolkit.json), not from a vCenter." : "toolkit.json holds the test setting DrsFake. It is ignored here: it only applies to the tool's own stand-in test script. DRS is checked on the real vCenter."));
                    Row(true, "DRS.", Engine.DrsText.Row("patched", "the run"));
                }
                // The ReconRow and ImageCheckRow rows matter only when hosts actually restart, so
                // they are added only for live runs with restart chosen.
                if (EsxiRestart && live)
                    ReconRow();
                if (Esxi && EsxiRestart && live)
                    ImageCheckRow();
                // Sign-ins closes the list on a dry run; on a live run the Live run row comes
                // after it.
                Row(true, "Sign-ins.", "Typed in this tool's sign-in box when the script asks. The vCenter one you gave to Connect is used for every cluster. Passwords are handed over encrypted, never saved or logged.", !live);
            }
            else
            {
                // Tools that are not parallel show the DRS rows only for the patching kind;
                // cluster image runs skip them.
                if (!settings.DrsCheck && tool.Kind == ToolKind.Patching) Row(false, "DRS check.", "The DRS check is switched off in toolkit.json (\"DrsCheck\": false). DRS, its rules and its VM overrides are not checked or changed by the tool; the script runs as it would by hand.");
                if (settings.DrsCheck && tool.Kind == ToolKind.Patching)
                {
                    if (settings.DrsFake.Length > 0 && test == null)
                        Row(false, "DRS test setting.", (DrsFakeNow.Length > 0 ? "TEST SETTING: with the stand-in test script, DRS is read from a stand-in file (DrsFake in toolkit.json), not from a vCenter." : "toolkit.json holds the test setting DrsFake. It is ignored here: it only applies to the tool's own stand-in test script. DRS is checked on the real vCenter."));
                    Row(true, "DRS.", Engine.DrsText.Row("touched", "the cluster"));
                }
                if (tool.Kind == ToolKind.Patching && live)
                    ReconRow();
                Row(true, "Sign-ins.", "Typed in this tool's sign-in box when the script asks. Passwords are handed over encrypted, never saved or logged.", !live);
            }
            // The live warning is always last and always amber.
            if (live)
                Row(false, "Live run.", setimg
                    ? "Clusters you pick get a new desired image."
                    : "Hosts will go into Maintenance mode and restart. You are asked once more before it starts.", last: true);
        }

        private void ShowReadyVcu(bool pwsh, bool live)
        {
            // The rows come from the upgrade list in order; the first row is the first vCenter
            // upgraded.
            var rows = VcuList();
            string problem = rows.Count == 0 ? null : VcuProblem(rows);
            // A row is complete only when both its vCenter and its ESXi host are filled. When not
            // every row is, VcuProblem's text is shown, or a general hint if it gives none.
            bool done = rows.Count > 0 && rows.All(r => r.vc.Length > 0 && r.host.Length > 0);
            Row(done, "vCenters.", rows.Count == 0 ? "Not entered yet."
                : done ? $"{rows.Count}, first {rows[0].vc}. Upgraded in this order."
                : problem ?? "Each row needs a vCenter and its ESXi host.");
            bool resume = VcuResume.IsChecked == true;
            // With per-site ISOs each site needs its own box filled. For example, three sites with
            // two filled give "2 of 3 sites…".
            if (VcuPerSite(rows))
            {
                var sites = VcuSites(rows);
                int got = sites.Count(s => vcuSiteIso.TryGetValue(s, out var box) && box.Text.Trim().Length > 0);
                Row(got == sites.Count, "ISO.", got == sites.Count
                    ? $"One for each of the {sites.Count} sites."
                    : $"{got} of {sites.Count} sites have their ISO location; each site needs one.");
            }
            else
            {
                string iso = VcuIso.Text.Trim();
                // A blank single ISO is accepted only on resume, where the stopped run's ISO is
                // reused.
                Row(iso.Length > 0 || resume, "ISO.", iso.Length > 0 ? iso
                    : resume ? "Blank: the stopped run's ISO is reused." : "Not entered yet.");
            }
            bool once = VcuOnce;
            // The group snapshot row appears only when at least two rows name a vCenter.
            if (rows.Count(r => r.vc.Length > 0) >= 2)
                Row(true, "Group snapshot.", once
                    ? "Once, at the start. Then each vCenter is upgraded in turn with no shutdown before it; the group's services and replication are checked before each next one."
                    : "Before every vCenter: the whole group is shut down and snapshotted each round.");
            if (live && once)
            {
                var appr = Approval.Read();
                var who = ApproverSignIn.Read(null);
                bool typed = VcuApprovalTyped;
                bool named = VcuApprover.Text.Trim().Length > 0;
                // Ready needs the typed approval and one of two things. Either a named approver
                // whose sign-in check is usable, or no name and a usable approval password on this
                // computer.
                bool have = typed && ((who.Usable && named) || (!named && appr.Usable));
                Row(have, "Approval.", have
                    ? (named ? $"{VcuApprover.Text.Trim()}: account and password typed. Windows checks them once, when you start."
                             : "Approval password typed. It is checked when you start.")
                    : (!who.Usable && !appr.Usable
                        ? $"{who.Why} {appr.Why}"
                        : who.Usable ? $"Type an approver's account and its password in the approval boxes{(appr.Usable ? ", or the approval password set on this computer" : "")}. An upgrade this way cannot start without it."
                                     : "Type the approval password in the approval box. An upgrade this way cannot start without it."));
            }
            // The dry run prerequisite is skipped on resume; VcuDryRunState reports both the text
            // and whether it passed.
            if (live && !resume)
            {
                string state = VcuDryRunState(rows, out bool dryOk);
                Row(dryOk, "Dry run.", dryOk ? state : "Must complete successfully first: it is the prerequisite for an upgrade. " + state);
            }
            Row(File.Exists(CurrentScript), "The script.",
                File.Exists(CurrentScript) ? Path.GetFileName(CurrentScript) + " is found and runs unchanged." : "Not found. Use Change… to point at it.");
            // On a dry run this row closes the list; on a live run the Upgrade warning follows it.
            Row(true, "Sign-ins.", "Three, typed in this tool's sign-in box when it starts.", !live);
            if (live)
                Row(false, "Upgrade.", "Every vCenter is shut down together for each round's snapshot. SSH is on for the run and turned off once all are upgraded. If a round fails the upgrade waits for you: Retry, or Cancel with or without a rollback to the first snapshot. You are asked once more before it starts.", last: true);
        }
    }
}
