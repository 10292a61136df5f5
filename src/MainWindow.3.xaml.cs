/*
 * Lets the user read one vCenter's inventory, pick clusters and hosts to patch, and answer the
 * sign-in prompts that running scripts raise. ScopeConnect_Click reads the tree through
 * Lookup.Run. BuildScope turns the rows into ScopeNode trees in scopeRoots, and ShowScopeTree
 * draws them as indented checkbox rows under the filter. ShowScopeTicks then sums up the done and
 * ticked hosts, and ScopeUnits turns the ticks into one WorkUnit per cluster. Script sign-in
 * requests go onto signInQueue, and PumpSignIns, guarded by signInOpen, hands them one at a time
 * to the UI thread, where AnswerSignIn shows a dialog and sends the answer to the lane group or
 * back to the script as JSON. Answers are kept in the capped remembered list, and cancelling a
 * first root prompt may stop the script through CancelSingleAtRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Dordatra.Engine;
using Dordatra.Model;

namespace Dordatra;

public partial class MainWindow : Window
{
    // ======== scope mode: read the estate, choose what to patch, put the tool back to its own questions =========
    async void ScopeConnect_Click(object sender, RoutedEventArgs e)
    {
        // Exactly one vCenter is accepted, because one read also brings in the other vCenters of
        // its SSO domain; zero or several lines end the click with a message and change nothing.
        var servers = VcLines();
        if (servers.Count != 1) { MessageBox.Show(this, "Enter one vCenter. Every other vCenter in its SSO domain is read with it.", "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var vc = servers[0];
        SignIn? sign = null;
        // A sign-in is asked for only when no lookup credential is stored; cancelling that dialog
        // ends the click before anything is marked busy.
        if (settings.LookupCredential.Length == 0)
        {
            sign = LookupSignIn(this, vc, "vc", "vCenter account for " + vc, "");
            if (sign == null) return;
        }
        // scopeBusy is raised before the await and lowered in the finally, so it falls even when
        // Lookup.Run throws; ShowScopeState is called while it is set.
        scopeBusy = true;
        ScopeStatus.Foreground = App.B("Dim");
        ScopeStatus.Text = "Signing in and reading. This can take up to a minute while PowerCLI loads…";
        ShowScopeState();
        bool trusted = false;
        LookupResult res;
        try
        {
            res = await Lookup.Run(LookupEngine, "tree", vc, sign, false, settings.LookupModules, settings.LookupCredential, CancellationToken.None);
            // A failed read is retried only when the engine reports a certificate problem and the
            // user answers Yes, with No as the default button. trusted takes the retry's success,
            // so a retry that also fails leaves it false.
            if (!res.Ok && res.CertProblem && MessageBox.Show(this, res.Error + "\n\nTrust the certificate for this read and try again?\n\nThe same goes for the read the tool makes after each cluster's live run, to check its hosts against the target image, until the tool is closed. Nothing is saved.", "Connect", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
            { res = await Lookup.Run(LookupEngine, "tree", vc, sign, true, settings.LookupModules, settings.LookupCredential, CancellationToken.None); trusted = res.Ok; }
        }
        finally { scopeBusy = false; }
        // scopeTrust changes only on a successful read, so a failed connect keeps whatever trust
        // an earlier read set.
        if (res.Ok) scopeTrust = trusted;
        if (!res.Ok)
        {
            // On failure, remembered vCenter sign-ins for this server (case ignored) are dropped
            // and the tree is emptied, so a rejected account is not kept and no old hosts stay
            // tickable.
            remembered.RemoveAll(r => r.Role == "vc" && r.Server.Equals(vc, StringComparison.OrdinalIgnoreCase));
            scopeRoots.Clear(); scopeServer = "";
            ShowScopeState();
            ScopeStatus.Foreground = App.B("Red");
            ScopeStatus.Text = "Could not read from " + vc + ": " + res.Error;
            ShowReady();
            return;
        }
        scopeServer = vc;
        scopeSignIn = sign;
        BuildScope(res.Rows);
        // The recent list puts this vCenter first with no duplicate, so [a, b, vc] becomes [vc, a,
        // b]; past twelve entries the oldest are cut. It is saved only outside test runs.
        settings.RecentVCenters.Remove(vc);
        settings.RecentVCenters.Insert(0, vc);
        if (settings.RecentVCenters.Count > 12) settings.RecentVCenters.RemoveRange(12, settings.RecentVCenters.Count - 12);
        if (test == null) settings.Save();
        ScopeStatus.Foreground = App.B("Dim");
        ShowScopeState();
        // Engine notes are appended after ShowScopeState, so they follow the status text it
        // leaves.
        if (res.Notes.Count > 0) ScopeStatus.Text += "  " + string.Join("  ", res.Notes);
        ShowScopeTree();
        ShowReady();
    }

    // One tree: vCenter, Datacenter, vSphere Cluster, hosts. The image each vSphere cluster's Autodeploy rule
    // runs is read in the same pass and is what the run's check of the collection measures against.
    void BuildScope(List<LookupRow> rows)
    {
        // Rows are grouped by server, then datacenter, then cluster; GroupBy keeps the order in
        // which keys first appear, so the tree follows the engine's row order. vCenter and
        // datacenter nodes start open and clusters start closed.
        scopeRoots.Clear();
        foreach (var vc in rows.GroupBy(r => r.Server))
        {
            var vcN = new ScopeNode { Kind = "vc", Name = vc.Key, Open = true };
            foreach (var dc in vc.GroupBy(r => r.Datacenter))
            {
                var dcN = new ScopeNode { Kind = "dc", Name = dc.Key, Parent = vcN, Open = true };
                foreach (var cl in dc.GroupBy(r => r.Cluster))
                {
                    // The cluster image is the first non-empty RuleImage among its rows, or empty
                    // when none has one.
                    var clN = new ScopeNode { Kind = "cluster", Name = cl.Key, Parent = dcN,
                        Image = cl.Select(r => r.RuleImage).FirstOrDefault(x => x.Length > 0) ?? "" };
                    // A row with an empty Name adds no host, so such a row still makes its cluster
                    // appear, with no children.
                    foreach (var h in cl.Where(r => r.Name.Length > 0))
                        clN.Children.Add(new ScopeNode { Kind = "host", Name = h.Name, Detail = h.Detail, State = h.State, Parent = clN, Image = h.Image });
                    dcN.Children.Add(clN);
                }
                vcN.Children.Add(dcN);
            }
            scopeRoots.Add(vcN);
        }
    }

    /// <summary>
    /// Each change of the filter text rebuilds every row from scopeRoots, and with them each node's
    /// Box, Label, Note and Kids.
    /// </summary>
    void ScopeFilter_Changed(object sender, TextChangedEventArgs e) => ShowScopeTree();

    void ShowScopeTree()
    {
        ScopeHost.Children.Clear();
        var f = ScopeFilter.Text.Trim();
        // shown is recursive: an empty filter passes everything; otherwise a node passes when its
        // name contains the text (case ignored) or any descendant passes. A filter matching one
        // host therefore keeps its vCenter, datacenter and cluster visible.
        bool shown(ScopeNode n) => f.Length == 0 || n.Name.Contains(f, StringComparison.OrdinalIgnoreCase)
            || n.Children.Any(shown) || (n.Kind == "cluster" && n.Hosts.Any(shown));
        foreach (var root in scopeRoots)
            if (shown(root)) ScopeHost.Children.Add(ScopeRow(root, 0, shown, f.Length > 0));
        // The message tells a read that found nothing apart from a filter that hides everything.
        if (ScopeHost.Children.Count == 0) ScopeHost.Children.Add(Dim(scopeRoots.Count == 0 ? "Nothing was found." : "Nothing matches the filter."));
        ShowScopeTicks();
    }

    FrameworkElement ScopeRow(ScopeNode n, int depth, Func<ScopeNode, bool> shown, bool filtering)
    {
        var stack = new StackPanel();
        // Indent is 22 per level, so a host at depth 3 starts 66 units in.
        var row = new DockPanel { Margin = new Thickness(depth * 22, 1, 0, 1) };
        var branch = n.Kind != "host";
        // For hosts and childless branches the toggle is Hidden, not Collapsed, so it still takes
        // its width and the boxes line up.
        var toggle = new Button
        {
            Content = n.Open ? "–" : "+", Width = 22, Height = 22, Padding = new Thickness(0), FontSize = 13,
            Style = (Style)FindResource("Btn"), Visibility = branch && n.Children.Count > 0 ? Visibility.Visible : Visibility.Hidden,
            Margin = new Thickness(0, 0, 6, 0)
        };
        AutomationProperties.SetName(toggle, (n.Open ? "Close " : "Open ") + n.Name);
        DockPanel.SetDock(toggle, Dock.Left);
        row.Children.Add(toggle);

        // The box can be ticked only when the node has at least one entry in Hosts.
        var reachable = n.Hosts.Count();
        var box = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
            IsEnabled = reachable > 0
        };
        AutomationProperties.SetName(box, n.Name);
        // The node keeps its box, label, note and child panel, so code that holds only the node
        // can reach this row's controls.
        n.Box = box;
        box.Checked += OnTicked; box.Unchecked += OnTicked;
        DockPanel.SetDock(box, Dock.Left);
        row.Children.Add(box);

        var what = n.Kind switch { "vc" => "vCenter", "dc" => "Datacenter", "cluster" => "Cluster", _ => "" };
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        if (what.Length > 0) label.Inlines.Add(new Run(what + "  ") { Foreground = App.B("Faint"), FontSize = 11.5 });
        label.Inlines.Add(new Run(n.Name) { FontFamily = (FontFamily)FindResource("Mono"), FontSize = 13, FontWeight = branch ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = n.Kind == "host" && n.State.Length > 0 && n.State != "Connected" ? App.B("Amber") : App.B("Text") });
        var note = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0),
            FontSize = 11.5, Foreground = App.B("Dim"), TextTrimming = TextTrimming.CharacterEllipsis };
        n.Note = note; n.Label = label;
        row.Children.Add(label); row.Children.Add(note);
        stack.Children.Add(row);

        if (branch)
        {
            // While a filter is on, children are built and shown whatever Open says, so matches
            // inside closed branches stay visible. Without a filter, a closed branch builds no
            // child rows until it is opened.
            var kids = new StackPanel { Visibility = n.Open || filtering ? Visibility.Visible : Visibility.Collapsed };
            n.Kids = kids;
            if (n.Open || filtering) foreach (var c in n.Children.Where(shown)) kids.Children.Add(ScopeRow(c, depth + 1, shown, filtering));
            // Opening rebuilds the child rows from scratch with the shown test captured when this
            // row was built; closing clears them.
            toggle.Click += (_, _) =>
            {
                n.Open = !n.Open;
                toggle.Content = n.Open ? "–" : "+";
                kids.Children.Clear();
                if (n.Open) foreach (var c in n.Children.Where(shown)) kids.Children.Add(ScopeRow(c, depth + 1, shown, filtering));
                kids.Visibility = n.Open ? Visibility.Visible : Visibility.Collapsed;
            };
            stack.Children.Add(kids);
        }
        return stack;
    }

    void ShowScopeTicks()
    {
        scopeJudgedBy = ScopeJudgedNow;
        MarkScopeDone();
        var allow = ScopeAllowDone.IsChecked == true;
        scopeSetting = true;   // showing the ticks below says nothing new about them
        try { foreach (var r in scopeRoots) Render(r); }
        finally { scopeSetting = false; }
        // A cluster greyed out whole says so; a cluster with one of several hosts done says that it is patched
        // for the rest only, and which image that is judged by.
        var units = scopeRoots.SelectMany(v => v.Children).SelectMany(d => d.Children).ToList();
        // Example: cluster A with all 3 hosts done and cluster B with 1 of 4 done give doneHosts
        // 4, clustersDone 1 and partDone 4 − 3 = 1. A cluster with no hosts counts toward neither.
        var doneHosts = units.Sum(c => c.Children.Count(h => h.Done));
        var clustersDone = units.Count(c => c.Children.Count > 0 && c.Children.All(h => h.Done));
        var partDone = doneHosts - units.Where(c => c.Children.Count > 0 && c.Children.All(h => h.Done)).Sum(c => c.Children.Count);
        ScopeDonePanel.Visibility = doneHosts > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (doneHosts > 0)
        {
            // Empty parts are dropped before joining, so the example reads as one whole cluster
            // "and" one host "in other clusters". With no whole cluster, the hosts are said to be
            // "in part-done clusters".
            var parts = new[] { clustersDone > 0 ? clustersDone + " whole cluster" + (clustersDone == 1 ? "" : "s") : "", partDone > 0 ? HostsText(partDone) + " in " + (clustersDone > 0 ? "other clusters" : "part-done clusters") : "" };
            var said = string.Join(" and ", parts.Where(x => x.Length > 0));
            // A single image is named only when every cluster with a done host has the same Target
            // (case ignored); otherwise a general phrase is used.
            var judged = units.Where(c => c.Children.Any(h => h.Done)).Select(c => c.Target).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var judge = judged.Count == 1 ? judged[0] : "the image their own cluster is judged by";
            // only selects singular wording: no whole cluster and exactly one done host.
            var only = clustersDone == 0 && partDone == 1;
            // By operator precedence, the closing sentence about part-done clusters is added only
            // on the greyed-out branch, not when ticking done hosts is allowed.
            ScopeDoneText.Text = $"Already on {judge}: {said}. " + (allow
                ? (only ? "It can be ticked all the same, because you asked for that below." : "They can be ticked all the same, because you asked for that below.")
                : (only ? "It is greyed out and cannot be ticked: there is nothing to do to it." : "They are greyed out and cannot be ticked: there is nothing to do to them.") + " A cluster with some hosts done is patched for the rest only.");
        }
        var chosen = ScopeUnits();
        // Example: two units marked Whole and one other unit with 3 hosts give whole 2, partial 1
        // and single 3, read as "2 whole clusters; 3 single hosts in 1 cluster", then the
        // concurrency limit.
        var whole = chosen.Count(u => u.Whole);
        var partial = chosen.Count - whole;
        var single = chosen.Where(u => !u.Whole).Sum(u => u.Hosts.Count);
        ScopeSummary.Foreground = chosen.Count > 0 ? App.B("Text") : App.B("Dim");
        ScopeSummary.Text = chosen.Count == 0 ? "Nothing is ticked yet."
            : "To patch: " + string.Join("; ", new[]
            {
                whole > 0 ? whole + " whole cluster" + (whole==1?"":"s") : "",
                partial > 0 ? $"{single} single host{(single == 1 ? "" : "s")} in {partial} cluster{(partial == 1 ? "" : "s")}" : ""
            }.Where(x => x.Length > 0)) + $".  Up to {ClustersAtOnce} clusters run at the same time; the rest wait their turn.";
        ShowReady();
    }

    // One unit for each cluster with a host ticked. A cluster ticked whole names no hosts; the ticked hosts
    // the run is to take are the ones it expects.
    List<WorkUnit> ScopeUnits()
    {
        // Units come in tree order: vCenter, datacenter, cluster. A cluster with nothing ticked,
        // including one with no hosts, gives no unit.
        var units = new List<WorkUnit>();
        foreach (var vc in scopeRoots)
            foreach (var dc in vc.Children)
                foreach (var cl in dc.Children)
                {
                    var hosts = cl.Children.ToList();
                    var ticked = hosts.Where(h => h.Ticked).Select(h => h.Name).ToList();
                    if (ticked.Count == 0) continue;
                    // A cluster of 4 hosts with 2 ticked gives those 2 names and total 4; with all
                    // 4 ticked it gives an empty list and total 4. Expect keeps only the ticked
                    // hosts whose state WorkUnit.Takes accepts.
                    units.Add(new WorkUnit(vc.Name, dc.Name, cl.Name, ticked.Count == hosts.Count ? new List<string>() : ticked, hosts.Count)
                    {
                        Expect = hosts.Where(h => h.Ticked && WorkUnit.Takes(h.State)).Select(h => h.Name).ToList()
                    });
                }
        return units;
    }

    /// <summary>
    /// The setting is clamped: 0 or a negative value runs one cluster at a time, and anything over
    /// 64 runs 64.
    /// </summary>
    int ClustersAtOnce => Math.Clamp(settings.ClustersAtOnce, 1, 64);

    void OnCredAsk(ScriptRun asking, string message, string user)
    {
        // Under test the request is answered at once with an empty JSON object, and no notice or
        // dialog appears.
        if (test != null) { Reply(asking, "{}"); return; }
        model?.ShowNotice("Sign-in needed: " + message + ". Type it in the sign-in box.", false);
        model?.Note("Sign-in asked for: " + message, "ask");
        model?.Tell($"PAUSED: the script waits here until this sign-in is typed or cancelled in the sign-in box.", "wait");
        QueueSignIn(asking, null, message, user);
    }

    // Every sign-in request, script or attempt, goes on one queue and is answered one dialog at a time on the UI
    // thread. The pump is re-run when the dialog closes, so a request that reached the engine while another was
    // being answered is not left behind until, say, a "Wait for..." prompt fires ten minutes later.
    void QueueSignIn(ScriptRun asking, Lane? lane, string message, string user)
    {
        // Requests are answered in the order they arrive, whichever script or lane sent them.
        signInQueue.Enqueue(new SignInRequest(asking, lane, message, user));
        PumpSignIns();
    }

    void PumpSignIns()
    {
        // signInOpen is set before the dispatch, so later calls only enqueue while a dialog is
        // pending or open. BeginInvoke runs NextSignIn later on the UI thread rather than inside
        // the caller.
        if (signInOpen || signInQueue.Count == 0) return;
        signInOpen = true;
        Dispatcher.BeginInvoke(new Action(NextSignIn));
    }

    void AnswerSignIn(SignInRequest q)
    {
        // A request whose script has already finished gets no dialog and no reply.
        if (q.Run.Finished) return;
        var cluster = q.Lane?.Cluster ?? "";
        // The key is the lane number (0 without a lane), "|" and the message. HashSet.Add returns
        // false when the key is already there, so attempt is true from the second ask of the same
        // prompt in this run. A repeat also drops remembered answers for that message, so the
        // refused value is not offered again.
        var attempt = !askedThisRun.Add((q.Lane?.No ?? 0).ToString() + "|" + q.Message);
        if (attempt) remembered.RemoveAll(r => r.Message == q.Message);
        var root = q.Message.StartsWith("ESXi root", StringComparison.OrdinalIgnoreCase);
        // Repeat asks and ESXi root prompts get no offers; other prompts get whatever Offers
        // returns for the message.
        var offers = attempt || root ? [] : Offers(q.Message, "", "");
        var askedUser = q.User.Length > 0 ? q.User : root ? "root" : "";
        // Without a lane cluster, the first single-quoted text in the message is used: 'X' gives
        // X, and no quotes give empty.
        var cl = cluster.Length > 0 ? cluster : System.Text.RegularExpressions.Regex.Match(q.Message, "'([^']+)'") is { Success: true } m && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : "";
        var scope = root ? (cl.Length > 0 ? "Cluster: " + cl + "\n" : "") + "Account: " + askedUser + (attempt ? "\nAsked again in this run: the password given before was not accepted, or the script was told to ask again." : "") : attempt ? "Asked again in this run: the sign-in given before was not accepted." : "";
        // A minimized window is brought back maximized, activated and flashed so the prompt is
        // seen.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Maximized;
        Activate();
        FlashTaskbar();
        // only holds for a first root prompt while the lane model has no tiles, or, without a
        // lane, while the model's CurrentCount is 0. It selects the stronger Cancel wording and,
        // for laneless requests, lets the cancel stop the script.
        var only = root && !attempt && (q.Lane != null ? q.Lane.Model.Tiles.Count == 0 : model != null && model.CurrentCount == 0);
        var stop = !root ? ""
            : !only ? "Cancel: the script carries on without a root password."
            : q.Lane != null ? q.Lane.Assoc == "done" ? "Cancel: no host of this cluster is restarted. Its script is stopped here. Its hosts' Autodeploy image association was already set in step 1 and stays set."
            : "Cancel: this cluster is not patched. Its script is stopped here, before any host is touched."
            : model is { ClusterSerial: > 1 } ? "Cancel: this cluster is not patched and the run ends here, before any host of it is touched. The clusters already finished stay as they are."
            : "Cancel: nothing is patched. The script is stopped here, before any host of this cluster is touched.";
        var dialog = new SignInDialog(this, tool.Name + (cluster.Length > 0 ? " · " + cluster : ""), q.Message,
            askedUser, offers, scope, stop);
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            Remember(q.Message, "", "", dialog.Result);
            // Laneless answers are kept in rootTyped by message, and lane answers go to the group.
            // A lane request with no group is replied to the script directly as JSON.
            if (q.Lane == null) rootTyped[q.Message] = dialog.Result;
            if (q.Lane != null && group != null)
                group.SignInTyped(q.Lane, q.Message, dialog.Result.User, dialog.Result.Blob);
            else { model?.Tell($"Sign-in given for '{q.Message}' (user {dialog.Result.User}). The script carries on.", "you"); model?.Heard(); Reply(q.Run, JsonSerializer.Serialize(new { password = dialog.Result.Blob, user = dialog.Result.User })); }
        }
        else if (q.Lane != null && group != null)
            group.SignInCancelled(q.Lane, q.Message, attempt);
        else
        {
            // Cancelling a laneless request marks its message declined and forgets any answer
            // typed for it.
            model?.Note("You cancelled the sign-in '" + q.Message + "'.", "you");
            rootTyped.Remove(q.Message); rootDeclined.Add(q.Message);
            // When CancelSingleAtRoot killed the script it returns true and no reply is sent;
            // otherwise the script receives {"cancel":true}.
            if (only && CancelSingleAtRoot(q)) return;
            Reply(q.Run, "{\"cancel\":true}");
        }
        // Laneless requests clear the notice set in OnCredAsk; the early return above skips this,
        // but CancelSingleAtRoot clears it itself on that path.
        if (q.Lane == null) model?.ShowNotice("", false);
    }

    // Cancelling the root sign-in before any host is read: a run of one cluster has its script stopped here,
    // and nothing is patched. A run of more than one cluster ends after this one, whose script's next menus
    // are answered with its own Exit, and the clusters not yet started are not started. Returns whether the
    // script was stopped here.
    bool CancelSingleAtRoot(SignInRequest q)
    {
        // A finished run or a missing model leaves the decision to the caller, which then sends
        // the cancel reply.
        if (model == null || q.Run.Finished) return false;
        // A ClusterSerial of 1 or less is treated as a one-cluster run.
        if (model.ClusterSerial <= 1)
        {
            cancelledAtRoot = true;
            model.ShowNotice("", false);
            model.Note("So nothing is patched: the script is stopped here. It had only asked its set-up questions; no host was touched.", "warn");
            q.Run.Kill();                                   // the script ends here
            return true;
        }
        // The clusters still in ScopeQueue are taken out and listed as not started. Returning
        // false makes the caller still send the cancel reply, so this script gets its answer.
        model.Choices.CancelledBeforeHosts = true;
        var skipped = model.ScopeQueue.ToList();
        model.ScopeQueue.Clear();
        model.Note("So this cluster is not patched and the run ends here: the script's next two menus are answered with its own Exit, before any host of this cluster is touched. The clusters already finished in this run stay as they are." + (skipped.Count > 0 ? " Not started: " + string.Join(", ", skipped) + "." : ""), "warn");
        return false;
    }

    /// <summary>
    /// The reply is written on a thread-pool task, so the UI thread does not wait on the script.
    /// </summary>
    static void Reply(ScriptRun to, string json) => Task.Run(() => to.Reply(json));

    void Remember(string message, string server, string role, Engine.SignIn value)
    {
        // Entries are keyed by message, server and role: one with the same key is replaced and the
        // new one goes first. Beyond 24 entries the oldest are dropped.
        remembered.RemoveAll(r => r.Message == message && r.Server == server && r.Role == role);
        remembered.Insert(0, new Remembered(message, server, role, value));
        if (remembered.Count > 24) remembered.RemoveRange(24, remembered.Count - 24);
    }
}
