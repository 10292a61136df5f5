/*
 * Drives the run page of the main window: it turns the open sequence into rows under Clusters,
 * handles the Exit safely, Stop, New and Retry buttons, wraps up a run, keeps a copy of the run's
 * log on disk and puts DRS back when the window closes mid-run. A sequence is either a band of
 * lanes (`group`) or a single script (`run`), and each handler checks `group` first and falls back
 * to the single run. The fields `model`, `finished`, `run`, `group` and `test` are shared by every
 * method here. `finished` is what turns the Exit and Stop actions off. `StartRunLog` must run
 * before `FlushRunLog` can write anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using Dordatra.Engine;
using Dordatra.Model;

namespace Dordatra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the panel as two parallel lists: every row adds one key string to `parts` and one
    /// builder to `makers` at the same index. Both lists go to LayoutStickiness.Apply together.
    /// With no band open nothing is shown.
    /// </summary>
    private void ShowClusters()
    {
        if (group == null) return;
        var parts = new List<string>();
        var makers = new List<Func<UIElement>>();
        // Called on both paths, after all rows have been queued, so each Apply call gets complete
        // lists.
        void Show() => Dordatra.Engine.LayoutStickiness.Apply(LanesHost, parts, makers, updateLayout: () => UpdateLayout());
        // Counts lanes in state "done" against the number picked. For example, 2 done out of 5
        // picked reads "CLUSTERS · 2 OF 5 DONE".
        ClustersLabel.Text = !group.PickDone
            ? "CLUSTERS"
            : "CLUSTERS  ·  " + group.Lanes.Count(l => l.State == "done") + " OF " + group.Picked.Count + " DONE";
        if (!group.PickDone)
        {
            // Until the pick is done the panel holds this single dim row. Its wording depends on
            // whether the run has already finished.
            string none = finished ? "No cluster was picked." : "The script is connecting. Its list of clusters comes to Needs you, where you tick one, several or every cluster.";
            parts.Add(none);
            makers.Add(() => DotLine(App.B("Dim"), none, ""));
            Show();
            return;
        }
        // Capitalises the first character of AtOnceWords, so it must hold at least one character.
        // The key includes the tally. The row built below shows the same words in bold, with the
        // tally as plain text after them.
        string lead = char.ToUpper(group.AtOnceWords[0]) + group.AtOnceWords[1..] + ". A fault stops its own cluster only.  " + group.Tally();
        parts.Add(lead);
        makers.Add(() => DotLine(finished ? App.B("Dim") : App.B("Amber"), group.AtOnceWords[0].ToString().ToUpper() + group.AtOnceWords[1..] + ". A fault stops its own cluster only.", group.Tally()));
        var mono = (FontFamily)FindResource("Mono");
        foreach (var l in group.Lanes)
        {
            // Lanes with no cluster name, and lanes marked Replaced, get no row.
            if (l.Cluster.Length == 0 || l.Replaced) continue;
            bool atQ = l.QuestionShownFor();
            string words;
            // The first matching test wins. DRS restore, DRS left by hand, setting, undoing, host
            // association and DRS checking all come before the lane's State. A done lane with
            // DrsLeft set therefore reads "Done · " plus the ByHand text, never the switch
            // wording.
            if (l.Drs == "restoring") words = DrsText.RowRestoring(l.DrsWas, l.DrsRules, l.DrsVms);
            else if (l.DrsLeft.Length > 0) words = (l.State == "done" ? "Done" : "Stopped") + " · " + DrsText.ByHand(!DrsResult.Full(l.DrsWas), l.DrsRules.Count > 0, l.DrsVms.Count > 0);
            else if (l.Drs == "setting" && !l.Final) words = "Setting DRS for the run";
            else if (l.Drs == "undoing") words = "Putting DRS back as it was";
            else if (l.Assoc == "running") words = "Step 1: host association";
            else if (l.Drs == "checking" && !l.Final) words = "Checking DRS";
            else
            {
                switch (l.State)
                {
                    // This guard must stay above the plain "done" case, or a blocked cluster would
                    // read as ordinary Done.
                    case "done" when l.DrsBlocks:
                        words = "Done · DRS: a live run would not patch this cluster"; break;
                    case "done":
                        // In a dry run the wording depends on whether DrsWhy mentions a DRS rule,
                        // matched case-sensitively. Otherwise a DRS note comes before the
                        // attention words.
                        if (l.Drs == "dry" && l.DrsWhy.Length > 0) words = l.DrsWhy.Contains("DRS rule", StringComparison.Ordinal) ? "Done · a live run would change DRS for the run, then put it back" : "Done · DRS would be set to Fully automated, then back";
                        else if (l.DrsNote.Length > 0) words = "Done · a DRS rule could not be switched back on (it was removed during the run)";
                        else words = l.Model.AttentionCount > 0 ? "Done · " + l.Model.AttentionWords : "Done";
                        break;
                    case "stopped": words = "Stopped" + (l.Why.Length > 0 ? ": " + l.Why : ""); break;
                    case "failed": words = "Ended with an error" + (l.Why.Length > 0 ? ": " + l.Why : ""); break;
                    default:
                        // The default case covers every running state. A pending question outranks
                        // all other waiting text.
                        if (atQ) { words = "Waiting for you"; break; }
                        // Checked in this order: sign-in notice, exit asked, no tiles yet, then
                        // host counts. With counts (3, 8, 1) a live run reads "3 of 8 hosts back
                        // in service · 1 out of service". A dry run uses only the first two
                        // numbers.
                        if (l.Model.Notice.Length > 0) words = "Waiting for a sign-in";
                        else if (l.ExitAsked) words = "Exiting at its next checkpoint";
                        else if (l.Model.Tiles.Count == 0) words = "Getting ready: the script is reading the cluster";
                        else { var c = group.HostCounts(l.Cluster); words = group.Choices.Live ? c.Item1 + " of " + c.Item2 + " hosts back in service · " + c.Item3 + " out of service" : c.Item1 + " of " + c.Item2 + " hosts checked in the dry run"; }
                        break;
                }
            }
            // Only lanes that are not Final get LaneQuiet's text, on its own line. The image check
            // line is added after it.
            string hold = l.Final ? "" : LaneQuiet(l);
            if (!string.IsNullOrEmpty(hold)) words += "\n" + hold;
            if (l.Check == "reading") words += "\nChecking its hosts against the target image…";
            else if (l.CheckWords.Length > 0) words += "\n" + l.CheckWords;
            // Done lanes turn amber when they have attention items, DRS left to restore or a DRS
            // block, and green otherwise. Stopped or failed lanes are red. Any other state is
            // amber while a question is pending, else cyan.
            var colour = l.State switch
            {
                "done" when l.Model.AttentionCount > 0 || l.DrsLeft.Length > 0 || l.DrsBlocks => App.B("Amber"),
                "done" => App.B("Green"),
                "stopped" or "failed" => App.B("Red"),
                _ when atQ => App.B("Amber"),
                _ => App.B("Cyan"),
            };
            // Only a lane that is not Final gets the Exit and Stop buttons. The rerun button is
            // offered only where CanRerunLane allows it.
            var live = l.Final ? null : l;
            var again = CanRerunLane(l) ? l : null;
            // The key holds every input that changes the row's look: the colour's hash, the lane
            // number, the cluster, the words, and whether it has live and rerun buttons. A null
            // lane formats as an empty field.
            string key = $"{colour.GetHashCode()}|{l.No}|{l.Cluster}|{words}|{live?.No}|{again?.No}";
            parts.Add(key);
            makers.Add(() => LaneRow(colour, l.Cluster, words, mono, live, rerun: again));
        }
        // Clusters still in the queue come after the lanes, drawn with the neutral Line brush.
        foreach (var cluster in group.Queue)
        {
            int on = group.HostCounts(cluster).Item2;
            // The host count is left off when every cluster is exiting or the count is zero or
            // less. The plural follows the number: "1 host", "3 hosts".
            string act = group.ExitAll || on <= 0 ? "" : " · " + on + " host" + (on == 1 ? "" : "s");
            string words = (group.ExitAll ? "Not started" : "Waiting its turn") + act;
            // A null here means no "Take out of the queue" button. That is the case once
            // everything is exiting or the run has finished.
            string take = group.ExitAll || finished ? null : cluster;
            string key = "queued|" + cluster + "|" + words + "|" + take;
            parts.Add(key);
            makers.Add(() => LaneRow(App.B("Line"), cluster, words, mono, null, queued: take));
        }
        Show();
    }

    /// <summary>
    /// Lays out one row: a 7-pixel dot with the name, the state text wrapped and indented beneath
    /// it, then any action buttons. Each button appears only when its argument is given.
    /// </summary>
    private FrameworkElement LaneRow(Brush dot, string name, string state, FontFamily mono, Lane lane, string queued = null, Lane rerun = null)
    {
        var row = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        var head = new DockPanel();
        var ball = new Ellipse { Width = 7, Height = 7, Fill = dot, Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(ball, Dock.Left);
        head.Children.Add(ball);
        head.Children.Add(new TextBlock { Text = name, FontFamily = mono, FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(head);
        row.Children.Add(new TextBlock { Text = state, FontSize = 11.5, Foreground = App.B("Dim"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 2, 0, 0) });
        var actions = new WrapPanel { Margin = new Thickness(12, 2, 0, 0) };
        // Exit and Stop are offered only for a live lane, and only until the run finishes.
        if (lane != null && !finished)
        {
            actions.Children.Add(Row("Exit safely", () => lane.RequestExit(), false));
            // The confirmation defaults to No. Only a Yes logs the note, kills the lane and calls
            // BroadcastAttention.
            actions.Children.Add(Row("Stop", () => { if (MessageBox.Show(this, "Stop this cluster's script now, mid-step? A draft image or snapshot may be left on its cluster. Exit safely is usually better.", "Stop now", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return; model?.Note("You stopped the script.", "bad"); lane.Kill(); BroadcastAttention(); }, true));
        }
        if (rerun != null) actions.Children.Add(Row("Run this cluster again…", () => RerunCluster(rerun), false));
        // The note is logged only when TakeOut succeeds. The panel is refreshed either way.
        if (queued != null) actions.Children.Add(Row("Take out of the queue", () => { if (group.TakeOut(queued, out string what)) model?.Note(what, "warn"); Refresh(); }, false));
        // The button strip is added only when it holds at least one button, so rows without
        // actions get no empty margin.
        if (actions.Children.Count > 0) row.Children.Add(actions);
        return row;
    }

    private DockPanel DotLine(Brush dot, string lead, string text)
    {
        // The row's own pattern: dot-and-words left, the text wrapping under the words.
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        // The 7-pixel top margin sets the dot about level with the middle of the first 20-unit
        // line of text.
        var ball = new Ellipse { Width = 7, Height = 7, Fill = dot, Margin = new Thickness(0, 7, 11, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(ball, Dock.Left);
        row.Children.Add(ball);
        var words = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 20 };
        words.Inlines.Add(new Run(lead) { FontWeight = FontWeights.Bold });
        // An empty text adds no second run, so no trailing space appears after the lead.
        if (text.Length > 0) words.Inlines.Add(new Run(" " + text));
        row.Children.Add(words);
        return row;
    }

    /// <summary>
    /// Helper for small, dim, wrapping notes with a little space above them.
    /// </summary>
    private TextBlock Dim(string s) => new() { Text = s, FontSize = 12, Foreground = App.B("Dim"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };

    /// <summary>
    /// For a band, every lane is asked to exit. For a single run, the way to exit depends on the
    /// tool and on any question that is pending.
    /// </summary>
    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        if (model == null || finished) return;
        if (group != null)
        {
            // ExitEverything returns the lanes stuck on a question with no exit answer. Those are
            // listed by Label so the user can answer them or stop them one by one.
            var stuck = group.ExitEverything();
            model.Note("You asked every cluster to exit safely at its next checkpoint.", "warn");
            if (stuck.Count > 0)
                MessageBox.Show(this, "These clusters are waiting for an answer that has no exit option:\n\n" + string.Join("\n", stuck.Select(l => l.Label)) + "\n\nAnswer them, or use Stop on that cluster.", "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Information);
            Refresh();
            return;
        }
        if (run == null) return;
        if (Vcu)
        {
            // The V C tool has no in-band keys: its way is the STOP file, which the script reads at its safe points.
            string file = System.IO.Path.Combine(model.Choices.LogFolder.Length > 0 ? model.Choices.LogFolder : VcuDefaultLogFolder, "STOP");
            try
            {
                // WriteAllText replaces any existing STOP file. The "s" format gives a sortable
                // local timestamp.
                File.WriteAllText(file, "Stop requested from the CP Midrange Patching Tool at " + DateTime.Now.ToString("s"));
                model.Note("Asked the script to stop safely: wrote " + file + ". It stops at its next safe point (before the ISO is mounted, before the start, or between rounds), never mid snapshot or mid install.", "warn");
            }
            catch (Exception ex)
            {
                model.Note("Could not write the STOP file " + file + ": " + ex.Message, "bad");
            }
            Refresh();
            return;
        }
        var q = model.Question;
        // && binds tighter than ||, so both tests need a question to be pending. Either an "E"
        // choice, matched case-insensitively, or a prompt mentioning "E to exit" sends E.
        if (q != null && q.Choices.Any(c => c.Answer.Equals("E", StringComparison.OrdinalIgnoreCase)) || q != null && q.Prompt.Contains("E to exit"))
        {
            ExitAskedSingle();
            Send("E", "E (exit safely)");
            return;
        }
        if (q?.Kind == "pick")
        {
            ExitAskedSingle();
            // A pick question is answered with an empty pick, and the log shows it as "none (exit
            // safely)".
            Send("", "none (exit safely)");
            return;
        }
        if (q != null)
        {
            // A question with no exit answer is left alone. Nothing is sent, and the user is told
            // to answer it or use Stop.
            MessageBox.Show(this, "The script is waiting for an answer that has no exit option. Answer it, or use Stop now.", "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ExitAskedSingle();
        // With no question pending, exiting is a key press.
        PressKey('E', "exit safely at the next checkpoint");
    }

    /// <summary>
    /// For a band, one confirmation stops every lane. For a single run, the warning is chosen to
    /// match the tool.
    /// </summary>
    private void Kill_Click(object sender, RoutedEventArgs e)
    {
        if (group != null && !finished)
        {
            if (MessageBox.Show(this, "Stop EVERY cluster's script now, mid-step? Hosts may be left in Maintenance mode and Aria alerts left suppressed. Exit safely is the better choice unless they are stuck. To stop one cluster only, use Stop on its row under Clusters.", "Stop now", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            model?.Note("You stopped every cluster's script.", "bad");
            group.KillEverything();
            return;
        }
        if (run == null || finished) return;
        // Checked in order: the V C tool, then Ad, then the Patching kind. Every other tool gets
        // the draft image warning.
        string warn = Vcu
            ? "Stop the script NOW, mid-step? vCenters may be left powered off, mid snapshot or mid install, and SSH left on. Exit safely (the script's STOP file) waits for a safe point and is the right choice unless it is stuck."
            : Ad
                ? "Stop the script now? A rule or host it is changing may not have been checked yet, so check it by hand afterwards."
                : tool.Kind == ToolKind.Patching
                    ? "Stop the script now, mid-step? Hosts may be left in Maintenance mode and Aria alerts left suppressed. Exit safely is the better choice unless it is stuck."
                    : "Stop the script now, mid-step? A draft image may be left on the cluster. Exit safely is the better choice unless it is stuck.";
        // The dialog defaults to No, so Enter or Escape leaves the script running.
        if (MessageBox.Show(this, warn, "Stop now", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        model?.Note("You stopped the script.", "bad");
        run.Kill();
    }

    /// <summary>
    /// Switches back to the start page and re-selects the current tool. Retry_Click relies on this
    /// to land on the V C tool's page.
    /// </summary>
    private void New_Click(object sender, RoutedEventArgs e)
    {
        RunView.Visibility = Visibility.Collapsed;
        StartView.Visibility = Visibility.Visible;
        ToolTabs.Visibility = Visibility.Visible;
        PageTabs.Visibility = Visibility.Collapsed;
        NewButton.Visibility = RetryButton.Visibility = ExitButton.Visibility = KillButton.Visibility = Visibility.Collapsed;
        StartBandButton.Visibility = Visibility.Visible;
        ContextText.Text = "";
        startMode = true;
        SelectTool(tool);
    }

    /// <summary>
    /// The Retry button: offered once a live vCenter upgrade run has ended without
    /// finishing and was not rolled back. A dry run needs no retry.
    /// </summary>
    private bool CanRetryVcu => finished && test == null && tool.Kind == ToolKind.VcUpgrade
        && model != null && model.Choices != null && model.Choices.Live && model.Phase != "done"
        && model.VcResult != "RolledBack";

    /// <summary>
    /// Does nothing unless CanRetryVcu holds. The live and resume choices are set before StartVcu
    /// is called, after the start page is back and laid out.
    /// </summary>
    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (!CanRetryVcu) return;
        New_Click(sender, e);                                               // back to the start page, the V C tool's page selected
        LiveRadio.IsChecked = true;
        VcuResume.IsChecked = true;                                         // a retry resumes what is left, never starts the list again
        ShowVcuState();
        UpdateLayout();
        StartVcu(live: true);
    }

    private void Finish()
    {
        // The guard makes a second call a no-op once `finished` is set. It also skips the call
        // when no sequence was ever started.
        if (model == null || finished || run == null && group == null) return;
        if (run != null && model.Phase == "running")
        {
            // The script exited without the end event; write one ourselves once, or the status row keeps saying “Running the script” while the log says it finished.
            using var code = System.Text.Json.JsonDocument.Parse("{\"t\":\"end\",\"code\":" + run.ExitCode + ",\"at\":\"" + DateTime.Now.ToString("HH:mm:ss") + "\"}");
            model.Apply(new EngineEvent(code.RootElement.Clone()));
        }
        StopReconnects();
        ApplyDrsEndSingle();
        // Set before CanRetryVcu is read below, because CanRetryVcu needs `finished`. It is also
        // set before Refresh, so the refresh draws the finished state.
        finished = true;
        timer.Stop();
        ExitButton.Visibility = KillButton.Visibility = Visibility.Collapsed;
        // A self-test run hides New, since EndSelfTest takes over at the end.
        NewButton.Visibility = test == null ? Visibility.Visible : Visibility.Collapsed;
        RetryButton.Visibility = CanRetryVcu ? Visibility.Visible : Visibility.Collapsed;
        foreach (var t in toolTabs) t.IsEnabled = true;
        SetModeBadge(model.Choices.Live, true);
        // An empty Question clears whatever question was last on show.
        shownQuestion = new Question();
        keysShown = "x";                                    // forces the answer controls off, and their shortcuts with them
        Refresh();
        if (runLogFile != null) model.Note("This window's log is saved at " + runLogFile + ". The script's own logs are where it always writes them.", "dim");
        // Forced, so the last entries are written even if a flush happened under 2 seconds ago.
        FlushRunLog(force: true);
        if (test != null) EndSelfTest();
    }

    /// <summary>
    /// Resets the file and the written count for each run. The name is the run's start time as
    /// yyyyMMdd-HHmmss, then "-", the tool Id and ".log". If the folder cannot be made the name
    /// stays null, and FlushRunLog then writes nothing.
    /// </summary>
    private void StartRunLog()
    {
        runLogFile = null; runLogWritten = 0;
        if (model == null) return;
        try
        {
            string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CP Midrange Patching Tool", "runs");
            Directory.CreateDirectory(folder);
            runLogFile = System.IO.Path.Combine(folder, model.Started.ToString("yyyyMMdd-HHmmss") + "-" + tool.Id + ".log");
        }
        catch { runLogFile = null; }
    }

    /// <summary>
    /// Appends only the entries after runLogWritten, at most once every 2 seconds unless forced.
    /// For example, 12 entries with 9 written appends 3 and sets the count to 12. runLogAt moves on
    /// even when the write fails.
    /// </summary>
    private void FlushRunLog(bool force = false)
    {
        if (runLogFile == null || model == null || runLogWritten >= model.Log.Count) return;
        if (!force && (DateTime.Now - runLogAt).TotalSeconds < 2) return;
        runLogAt = DateTime.Now;
        try
        {
            var fresh = model.Log.Skip(runLogWritten).Select(l => $"{l.At} [{l.Kind}] {l.Text}").ToList();
            File.AppendAllLines(runLogFile, fresh);
            runLogWritten += fresh.Count;
        }
        catch { /* the disk is full, or the folder is gone: the status row still says what happened */ }
    }

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // With nothing running, a finished run or a self test, the window closes without asking,
        // after killing whatever is still there.
        if (run == null && group == null || finished || test != null) { run?.Kill(); group?.KillEverything(); StopReconnects(); return; }
        // Answering No cancels the close and leaves the script running.
        if (MessageBox.Show(this, "The script is still running. Closing stops it mid-step. Close anyway?", "CP Midrange Patching Tool", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) { e.Cancel = true; return; }
        run?.Kill();
        group?.KillEverything();
        StopReconnects();
        // Killing the script does not undo what it had already set on vCenter: put DRS back here before the window closes.
        List<string> back;
        if (!DrsToPutBack)
        {
            back = new List<string>();
        }
        else
        {
            // The cluster names are taken before PutDrsBackNow runs, so a failure message can
            // still name them.
            var wasStatus = BandStatus.Text; string drsOut = string.Join(", ", DrsClustersOut());
            BandStatus.Text = "PUTTING DRS BACK BEFORE CLOSING  ·  PLEASE WAIT, UP TO A FEW MINUTES";
            Title = "CP Midrange Patching Tool: putting DRS back before closing, please wait";
            Mouse.OverrideCursor = Cursors.Wait;
            ExitButton.IsEnabled = KillButton.IsEnabled = false;
            // Running an empty action at Render priority flushes the queued work up to that
            // priority. The new status, title and wait cursor are then drawn before the blocking
            // put-back starts.
            try { Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render); } catch { }
            try { back = PutDrsBackNow(60); }
            catch (Exception ex) { back = new List<string> { "Putting DRS back did not finish: " + DrsText.Plain(ex.GetBaseException().Message) + ". In vCenter, check the DRS level, the DRS rules and the VM overrides of " + (drsOut.Length > 0 ? drsOut : "the clusters this run was working on") + " now. The tool also reminds you at its next start of every cluster it still has a note for." }; }
            finally { Mouse.OverrideCursor = null; BandStatus.Text = wasStatus; Title = "CP Midrange Patching Tool"; }
        }
        // The dialog appears only when there is something to report.
        if (back.Count > 0)
            MessageBox.Show(this, "About DRS on the clusters this run was working on:\n\n" + string.Join("\n\n", back), "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>One put-DRS-back across whichever kind of sequence is open: every lane of a band, or the single run's own knowledge.</summary>
    private List<string> PutDrsBackNow(int wait)
    {
        // Checked again here, so callers that skip the DrsToPutBack test get an empty list rather
        // than a restore call.
        if (!DrsToPutBack) return new List<string>();
        return group != null ? group.RestoreDrsNow(wait) : RestoreDrsSingleNow(wait);
    }

    /// <summary>
    /// A single run names its one DRS cluster, if it has one. A band names the RealCluster of each
    /// lane whose DRS state is in the same set DrsToPutBack tests, so the two lists must keep the
    /// same states.
    /// </summary>
    private List<string> DrsClustersOut() => group == null
        ? (drsCluster.Length > 0 ? new List<string> { "'" + drsCluster + "'" } : new List<string>())
        : group.Lanes.Where(l => l.Drs == "checking" || l.Drs == "setting" || l.Drs == "undoing" || l.Drs == "changed" || l.Drs == "restoring").Select(l => "'" + l.RealCluster + "'").ToList();

    /// <summary>
    /// True while DRS is being checked, set, undone or restored, or has been changed, on the single
    /// run or on any lane of the band.
    /// </summary>
    private bool DrsToPutBack => group != null
        ? group.Lanes.Any(l => l.Drs == "checking" || l.Drs == "setting" || l.Drs == "undoing" || l.Drs == "changed" || l.Drs == "restoring")
        : drsState is "checking" or "setting" or "undoing" or "changed" or "restoring";

    /// <summary>
    /// For a band, true when any lane has DRS work left to do by hand. For a single run, the run's
    /// own flag is used.
    /// </summary>
    private bool DrsLeftBehind => group != null ? group.Lanes.Any(l => l.DrsLeft.Length > 0) : drsLeft;
}
