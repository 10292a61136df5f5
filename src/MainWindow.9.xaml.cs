/*
 * Handles three things for the main window: faults of the window, a one-time warning about DRS
 * changes that earlier runs left noted in the DRS ledger, and a self-test mode. In the self-test,
 * StartSelfTest fills the form from the test parameters and starts a run. Each call of
 * SelfTestStep then does at most one thing: it answers a question, presses a key, takes a picture,
 * closes the window, or times the run out. CloseForSelfTest or EndSelfTest writes the log and
 * result files into test.Out and shuts the application down with an exit code. They share the
 * fields test, model, run, group and finished, plus the timing fields that pace answers and
 * pictures.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dordatra.Engine;
using Dordatra.Model;

namespace Dordatra;

public partial class MainWindow : Window
{
    /// <summary>Notes a fault of the window in the log and, while a run is still going, shows the
    /// script's own console so that the run can be carried on there.</summary>
    public void OnFault(Exception ex)
    {
        try
        {
            // model may still be null if the fault comes before it exists; the note is then
            // skipped and the consoles are still shown.
            model?.Note("The window hit a fault: " + ex.Message, "bad");
            // Each active lane is tried on its own, so one lane whose console cannot be shown does
            // not keep the others from theirs.
            if (group is not null && !finished)
                foreach (var l in group.Active)
                    try { l.Run.SetConsole(true); }
                    catch (Exception)
                    {
                        // best effort when the window itself has hit this.
                    }

            if (run is not null || group is not null)
            {
                // After finished is set there is no run left to carry on, so no console and no box
                // are shown.
                if (!finished)
                {
                    run?.SetConsole(true);
                    // The box is left out in a self-test, so an unattended run is never held
                    // waiting for a click.
                    if (test is null)
                        MessageBox.Show(this,
                            "The window hit a fault it did not expect:\n\n" + ex.Message +
                            "\n\nThe script has NOT been stopped. Its own console is now shown; carry on there.",
                            "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        catch (Exception)
        {
            // a fault in the fault catch is not reported from here.
        }
    }

    #region Taskbar

    /// <summary>Flashes the taskbar button once, to be seen when the tool has something of its own
    /// to report.</summary>
    private void FlashTaskbar()
    {
        try
        {
            var h = new WindowInteropHelper(this).Handle;
            FlashWindow(h, true);
        }
        catch (Exception)
        {
            // a flash that will not happen is not one the run should depend on.
        }
    }

    /// <summary>Warns once about DRS changes an earlier run may have left on clusters, unless another
    /// copy of the tool is already running.</summary>
    private void ShowDrsLeftBehind()
    {
        try
        {
            using var m = Process.GetCurrentProcess();
            // More than one process with this name means another copy may still be using the
            // ledger, so this copy says nothing and leaves the ledger alone.
            if (Process.GetProcessesByName(m.ProcessName).Length > 1) return;
        }
        catch (Exception)
        {
            // not being able to ask about other copies is not a reason to stop.
        }

        var left = DrsLedger.Read();
        var unread = DrsLedger.UnreadableNotes();
        var moved = DrsLedger.TakeMovedAside();
        // Returns only when there are no entries, no unreadable notes, and moved is anything but
        // the empty string. The empty string is the case that the last paragraph reports, where
        // the note could not be moved aside.
        if (left.Count == 0 && unread.Count == 0 && moved is not "") return;
        // Each case found adds one paragraph, and the paragraphs are joined with blank lines into
        // a single box.
        var remaining = new List<string>();
        {
            // changes whose put-back was confirmed are kept apart, and worded as a check rather than
            // as a warning that something has been left changed.
            var problems = left.Where(e => !e.PutBack).ToList();
            var confirmed = left.Where(e => e.PutBack).ToList();
            if (problems.Count > 0)
                remaining.Add("An earlier patching run changed DRS on these clusters for the run, and the tool has no record that all of it was put back:\n\n" +
                              DrsRestoreText(problems) + "\n\nCheck each one in vCenter and put right whatever is not as shown.");
            if (confirmed.Count > 0)
                remaining.Add("On these clusters an earlier run's DRS change was stopped part-way when the window closed, and was then put back. The put-back was confirmed, but a stopped change can still land late, so check each one once in vCenter:\n\n" +
                              DrsRestoreText(confirmed));
            if (unread.Count > 0)
                remaining.Add("The tool's reminder note from an earlier run could not be read, so the tool cannot say which clusters that run left changed. In vCenter, check the DRS level, the DRS rules and the VM overrides of the clusters this tool has patched before." +
                              "\n\nThe unreadable note is kept as:\n  " + string.Join("\n  ", unread.Select(DrsLedger.SeenName)));
            if (moved is "") remaining.Add("The tool's reminder note could not be read, and could not be moved aside either, so the tool cannot say which clusters an earlier run left changed. In vCenter, check the DRS level, the DRS rules and the VM overrides of the clusters this tool has patched before." +
                    "\n\nThe note is still where it was, and the next run's note replaces it:\n  " + DrsLedger.FilePath);
        }

        // The closing line is added only when there are entries or unreadable notes, which the
        // lines below then clear. The moved-aside paragraph on its own gets no such line.
        MessageBox.Show(this, string.Join("\n\n", remaining) + (left.Count > 0 || unread.Count > 0 ? "\n\nThis is shown once." : ""),
            "CP Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Forgetting and marking seen happen only after the modal box is dismissed. If the tool
        // ends while the box is open, the entries stay for the next start.
        DrsLedger.Forget(left);
        foreach (var f in unread) DrsLedger.MarkSeen(f);
    }

    #endregion
    #region Self-test

    private void StartSelfTest()
    {
        // Every picture and result file goes into this folder, so it is made before anything else;
        // an existing folder is left as it is.
        Directory.CreateDirectory(test!.Out);
        if (test.Script.Length > 0)
        {
            scriptOverride = test.Script;
            ShowScript();
        }

        VcBox.Text = string.Join(Environment.NewLine, test.VCenters);
        // Any other engine value leaves the radio choice as the form already had it.
        if (test.Engine == "powershell") WinPsRadio.IsChecked = true;
        else if (test.Engine == "pwsh") PwshRadio.IsChecked = true;

        if (Vcu)
        {
            VcuRows.Children.Clear();
            vcuRows.Clear();
            // Rows are split on ';' and fields on '|'. For example, "a|b;c" adds the rows (a, b,
            // "") and (c, "", ""), and a trailing ';' adds nothing.
            foreach (var row in TestParam("Rows").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = row.Split('|');
                AddVcuRow(f[0], f.Length > 1 ? f[1] : "", f.Length > 2 ? f[2] : "");
            }

            VcuIso.Text = TestParam("IsoPath");
            if (TestParam("LogFolder").Length > 0) VcuLogFolder.Text = TestParam("LogFolder");
            if (TestParam("Creds") == "saved") VcuSavedCreds.IsChecked = true;
            if (TestParam("State") == "resume") VcuResume.IsChecked = true;
            else if (TestParam("State") == "fresh") VcuFresh.IsChecked = true;
            if (test.Live) { LiveRadio.IsChecked = true; VcuConfirm.Text = TestParam("Confirm"); }
            if (TestParam("Way") == "once") VcuOnceRadio.IsChecked = true;
            ShowVcuState();
            // The approver is written only if its box is enabled at this point, which is after
            // ShowVcuState has run.
            if (TestParam("Approver").Length > 0 && VcuApprover.IsEnabled) VcuApprover.Text = TestParam("Approver");
            if (TestParam("Approval").Length > 0) VcuApproval.Password = TestParam("Approval");
            UpdateLayout();
            // The picture is taken before the form is checked, so a form that fails still leaves
            // its picture.
            Shot("start");
            var (p, why) = VcuParams(test.Live);
            // a live run must also pass the approval check
            if (p != null && test.Live)
            {
                var miss = VcuApprovalProblem(p);
                if (miss != null)
                {
                    p = null;
                    why = miss;
                }
            }

            // A form that fails ends with exit code 2, apart from the 0 and 1 that EndSelfTest
            // uses, and writes phase=form with the reason.
            if (p is null)
            {
                File.WriteAllText(Path.Combine(test.Out, "result.txt"), "phase=form\nwhy=" + why + "\n");
                Application.Current.Shutdown(2);
                return;
            }

            var vrows = VcuList();
            // Both VCenters and Nodes are filled from the vc column of the form's rows.
            StartRun(new RunChoices
            {
                VCenters = vrows.Select(r => r.vc).ToList(),
                Nodes = vrows.Select(r => r.vc).ToList(),
                Live = test.Live, LogFolder = p.TryGetValue("LogFolder", out var lf) ? lf : VcuDefaultLogFolder
            }, p);
            VcuWayNotes(p, test.Live);
            return;
        }

        if (Ad)
        {
            if (TestParam("Job") == "hosts") AdHostsRadio.IsChecked = true;
            // A comma list such as "r1,r2" becomes one rule per line in the box.
            AdRulesBox.Text = TestParam("DeployRules").Replace(",", Environment.NewLine);
            AdClusterBox.Text = TestParam("Location");
            AdAllHosts.IsChecked = TestParam("AllHosts") == "true";
            AdImageBox.Text = TestParam("ImageProfileName");
            if (test.Live) LiveRadio.IsChecked = true;
            UpdateLayout();
            Shot("start");
            // With no vCenters given, an empty string is passed as the vCenter.
            var (p, why, target) = AdParams(test.VCenters.FirstOrDefault() ?? "", test.Live);
            if (p is null)
            {
                File.WriteAllText(Path.Combine(test.Out, "result.txt"), "phase=form\nwhy=" + why + "\n");
                Application.Current.Shutdown(2);
                return;
            }

            StartRun(new RunChoices
            {
                VCenters = test.VCenters, Live = test.Live, Job = AdJob, Target = target,
                Image = p["ImageProfileName"]
            }, p);
            return;
        }

        Shot("start");
        // Each test unit becomes a WorkUnit on the first vCenter, with Expect set to that unit's
        // hosts.
        if (test.Units.Count > 0)
            pendingUnits = test.Units.Select(u => new WorkUnit(test.VCenters.FirstOrDefault() ?? "", "", u.Name, u.Hosts, 0) { Expect = u.Hosts }).ToList();

        // An empty Assoc gives Associate false and Restart true; "only" gives Associate with no
        // restart. AtOnce is 1 for a tool that is not parallel. A parallel tool gets
        // ClustersAtOnce when units are given and test.AtOnce is 0, and test.AtOnce otherwise: for
        // example 3 gives 3, and no units with 0 gives 0.
        StartRun(new RunChoices
        {
            Associate = test.Assoc.Length > 0,
            Restart = test.Assoc != "only",
            Image = test.Image,
            VCenters = test.VCenters,
            // only the patching tools may run live in a self-test; any other tool gets a dry run.
            Live = test.Live && tool.Kind is ToolKind.Patching or ToolKind.ClusterImage,
            SingleHost = false,
            AtOnce = tool.Parallel ? test.Units.Count > 0 && test.AtOnce == 0 ? ClustersAtOnce : test.AtOnce : 1
        }, test.Params);
    }

    private void SelfTestStep()
    {
        // There is nothing to drive before a run or group exists, or once the test has finished.
        if (model is null || (run is null && group is null) || finished) return;

        // The timeout counts from model.Started. Both the single run and every lane are killed,
        // and the run's own ending is left to finish the test.
        if (DateTime.Now - model.Started > TimeSpan.FromMinutes(test!.TimeoutMinutes))
        {
            model.Note("Self-test timed out.", "bad");
            run?.Kill();
            group?.KillEverything();
            return;
        }

        // lastShot is updated by every picture, so a run-time picture is taken only after 20
        // seconds without any picture.
        if (DateTime.Now - lastShot > TimeSpan.FromSeconds(20)) Shot("run");

        // the close test: close once the run shows this DRS state, in the single window or any lane.
        if (test.CloseAt.Length > 0 &&
            (group is not null ? group.Lanes.Any(l => l.Drs == test.CloseAt) : drsState == test.CloseAt))
        {
            CloseForSelfTest();
            return;
        }

        if (test.Add.Count > 0) SelfTestAdd();

        // handled holds the last question answered, so the same question object is never answered
        // twice, even while it is still shown.
        if (model.Question is { } q && !ReferenceEquals(q, handled))
        {
            // The first sighting records the time and takes a picture; later calls return until
            // 900 ms have passed. The time is then cleared for the next question.
            if (questionSeen == default) { questionSeen = DateTime.Now; Shot("ask"); }
            if ((DateTime.Now - questionSeen).TotalMilliseconds < 900) return;
            handled = q;
            questionSeen = default;
            if (q.Kind == "pick")
            {
                // A Pick of 0 or less answers with every row.
                var rows = (test.Pick > 0 ? q.Rows.Take(test.Pick) : q.Rows).ToList();
                AnswerPick(q, rows);
            }
            else if (q.Kind == "list")
            {
                var answer = test.Decide(q);
                // An answer that starts with a non-digit sends the indexes of the first Pick rows,
                // for example "1,4". An empty answer, an answer that starts with a digit, or no
                // rows taken (such as Pick 0) sends the answer as it is.
                var rows = answer.Length > 0 && !char.IsDigit(answer[0]) ? q.Rows.Take(test.Pick).ToList() : new List<PickRow>();
                Send(rows.Count > 0 ? string.Join(",", rows.Select(p => p.Index)) : answer, "self-test");
            }
            else
            {
                var answer = test.Decide(q);
                Send(answer, "self-test: " + answer);
            }

            return;
        }

        if (!test.PressKeys) return;
        if (test.KeysOnce && keysPressed > 0) return;
        // A menu counts as handled once its keysShown value is copied to keysHandled, and it is
        // acted on only two seconds after it was first seen.
        if (model.Keys.Count > 0 && keysShown != keysHandled)
        {
            // waits two seconds for the menu to settle
            if (keysSeenAt == default) keysSeenAt = DateTime.Now;
            if ((DateTime.Now - keysSeenAt).TotalSeconds < 2) return;
            keysSeenAt = default;
            keysHandled = keysShown;
            // C is preferred over O. If neither key is offered, the menu is still marked handled
            // and is not tried again.
            var key = model.Keys.FirstOrDefault(x => x.Answer == "C") ?? model.Keys.FirstOrDefault(x => x.Answer == "O");
            if (key is not null)
            {
                Shot("keys");
                PressKey(key);
                keysPressed++;
            }
        }
    }

    /// <summary>Shuts the tool down over whatever it is doing, putting its changes back the way
    /// stopping a run does, and writes the log and the result.</summary>
    private void CloseForSelfTest()
    {
        // finished is set first, so SelfTestStep and OnFault stop acting while the tool shuts
        // down.
        finished = true;
        run?.Kill();
        group?.KillEverything();
        StopReconnects();
        // Each problem that the put-back returns is counted and written as its own problem= line
        // in the result.
        var problems = PutDrsBackNow(test!.CloseWait);
        try
        {
            File.WriteAllLines(Path.Combine(test.Out, "log.txt"), model!.Log.Select(l => $"{l.At} [{l.Kind}] {l.Text}"));
            File.WriteAllText(Path.Combine(test.Out, "result.txt"),
                $"phase=closed\nclosedat={test.CloseAt}\nproblems={problems.Count}\n" + string.Concat(problems.Select(p => "problem=" + p + "\n")));
        }
        catch (Exception)
        {
            // the shut is what is asked for here.
        }

        // The exit code is 0 even when the files could not be written.
        Application.Current.Shutdown(0);
    }

    private void EndSelfTest()
    {
        // Deferred to idle priority so that work already queued for the window is done before the
        // pictures are taken.
        Dispatcher.BeginInvoke(() =>
        {
            // The board (0), summary (2) and log (1) tabs are each shown and laid out before their
            // pictures are taken.
            Pages.SelectedIndex = 0;
            UpdateLayout();
            Shot("end-board");
            Pages.SelectedIndex = 2;
            UpdateLayout();
            Shot("end-summary");
            Pages.SelectedIndex = 1;
            UpdateLayout();
            Shot("end-log");
            File.WriteAllLines(Path.Combine(test!.Out, "log.txt"), model!.Log.Select(l => $"{l.At} [{l.Kind}] {l.Text}"));
            File.WriteAllText(Path.Combine(test.Out, "summary.json"),
                JsonSerializer.Serialize(model.Summary, new JsonSerializerOptions { WriteIndented = true }));
            // Replaced lanes are left out. For example, "clusters=A:done,B:failed,queued:C+D" is
            // written, and an empty string is written when there is no group.
            var clusters = group is null ? "" :
                "clusters=" + string.Join(",", group.Lanes.Where(l => !l.Replaced).Select(l => l.Label + ":" + l.State)) + (group.Queue.Count > 0 ? ",queued:" + string.Join("+", group.Queue) : "") + "\n";
            File.WriteAllText(Path.Combine(test.Out, "result.txt"),
                $"phase={model.Phase}\nexit={run?.ExitCode ?? 0}\ntiles={model.Tiles.Count}\ndone={model.DoneCount}\nrecords={model.Summary.Count}\n" +
                $"{clusters}headline={model.Headline}\nmode={(model.Choices.Live ? "live" : "dry")}\n" +
                (test.LiveRefused ? "live=refused (not the stand-in script in the tool's tests folder): this was a dry run\n" : ""));
            // A phase of done or stopped exits with 0, and any other phase with 1.
            Application.Current.Shutdown(model.Phase is "done" or "stopped" ? 0 : 1);
        }, DispatcherPriority.ApplicationIdle);
    }

    private void Shot(string name)
    {
        // lastShot is set even when rendering fails, so the 20-second gap counts from the attempt.
        lastShot = DateTime.Now;
        try
        {
            UpdateLayout();
            var root = (FrameworkElement)Content;
            // a chosen window size gives the same shot wherever the test is run
            if (test is { Width: > 0, Height: > 0 })
            {
                // Laying out at the test's own size makes the picture the same size wherever it is
                // taken.
                root.Measure(new Size(test.Width, test.Height));
                root.Arrange(new Rect(0, 0, test.Width, test.Height));
            }

            // At least 1 pixel each way, so a window not yet laid out still gives a bitmap of
            // valid size.
            var w = (int)Math.Max(1, root.ActualWidth);
            var h = (int)Math.Max(1, root.ActualHeight);
            var bmp = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            var backdrop = new DrawingVisual();
            // The bitmap starts transparent, so the Bg brush is drawn first; otherwise unpainted
            // areas would be transparent in the PNG.
            using (var dc = backdrop.RenderOpen()) dc.DrawRectangle(App.B("Bg"), null, new Rect(0, 0, w, h));
            bmp.Render(backdrop);
            bmp.Render(root);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // ++shots numbers the files in the order taken, as in "01-start.png", so that sorting
            // by name keeps the order up to 99.
            using var fs = File.Create(Path.Combine(test!.Out, $"{++shots:00}-{name}.png"));
            enc.Save(fs);
        }
        catch (Exception)
        {
            // a shot that would not be rendered is not what the run is for
        }
    }

    #endregion
}
