/*
 * Runs one cluster again after a run, keeps a host-reconnect watch going in a run with no group,
 * moves a progress runner along the window, and keeps the ESXi scope tree in step with fresh
 * vCenter reads. RerunCluster reads one cluster again inside a pick dialog, passes the rows to
 * ScopeTakeRead, and then either hands the unit to the open group or starts a new run with the
 * previous choices. Each call of ReconTickSingle starts, pumps or stops one HostReconnect per
 * cluster serial, depending on the root sign-ins typed or declined so far. LoadRunner builds the
 * runner's frames once, and ShowRunner then places it by the share of tiles done. ScopeTakeRows
 * and ScopeTakeRead copy read rows into the scope nodes, and MarkScopeDone judges each host
 * against its cluster's target, holding back ticks on hosts already done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dordatra.Engine;
using Dordatra.Model;

namespace Dordatra
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Offers to run a lane's cluster again with the same settings. It does nothing when there
        /// is no group, the lane has no unit, or a rerun pick is already open. rerunOpen is the
        /// guard, and the finally block clears it, releases KeepOpen and refreshes on every way
        /// out.
        /// </summary>
        private void RerunCluster(Model.Lane lane)
        {
            // Kept in a local so the later ReferenceEquals check can tell whether this.group was
            // replaced while the dialog was open.
            var group = this.group;
            if (group == null || lane.Unit == null || rerunOpen)
                return;
            rerunOpen = true;
            // The run stays up while the pick is open.
            if (!finished) group.KeepOpen = true;
            try
            {
                var was = lane.Unit!;
                // A unit with an empty VCenter falls back to the server the scope tree was last
                // connected to.
                var vc = was.VCenter.Length > 0 ? was.VCenter : scopeServer;
                WorkUnit? again = null;
                // Both are filled in by LookupAgain and read after the dialog closes. again stays
                // null and readRows empty if the lookup failed or was never run.
                IReadOnlyList<LookupRow> readRows = Array.Empty<LookupRow>();
                // Reads the cluster's tree again from its vCenter and offers the first of its units that
                // is still to be run.
                async Task<LookupResult> LookupAgain(Window? dialog, bool trust,
                    CancellationToken cancel)
                {
                    SignIn? signIn = null;
                    // A sign-in is asked for only when no lookup credential is configured. The
                    // scope's saved sign-in is used before anyone is prompted.
                    if (settings.LookupCredential.Length == 0)
                    {
                        signIn = scopeSignIn ?? LookupSignIn(dialog, vc, "vc",
                            $"vCenter account for {vc}", "");
                        if (signIn is null)
                        {
                            return LookupResult.Fail("No sign-in was given.");
                        }
                    }
                    var result = await Lookup.Run(LookupEngine, "tree",
                        vc, signIn, trust, settings.LookupModules,
                        settings.LookupCredential, cancel,
                        "", "");
                    if (!result.Ok)
                    {
                        return result;
                    }
                    // Keeps only rows of the same cluster on the same vCenter, compared without
                    // case. A unit with an empty datacenter matches rows of any datacenter.
                    var rows = result.Rows.Where(x =>
                        x.Cluster.Equals(was.Cluster, StringComparison.OrdinalIgnoreCase)
                        && x.Server.Equals(was.VCenter, StringComparison.OrdinalIgnoreCase)
                        && (was.Datacenter.Length == 0
                            || x.Datacenter.Equals(was.Datacenter,
                                StringComparison.OrdinalIgnoreCase))).ToList();
                    readRows = rows;
                    // The scope tree takes the new read at once, even if the user then cancels the
                    // dialog.
                    ScopeTakeRead(was, rows);
                    // The predicate given here returns false for every call. Only Item1 of the
                    // result, the list of choices, is used.
                    var choices = AddClusters.FromTree(rows,
                        (_, _, _) => false,
                        group.Choices.Associate, group.Choices.Image).Item1;
                    // Only the first choice is offered. again holds its unit, and clusters is a
                    // one-row list with only name, detail and vCenter set and every other field
                    // blank or zero.
                    again = choices.FirstOrDefault()?.Unit;
                    var clusters = choices.Take(1)
                        .Select(c => new LookupRow(c.Name, c.Detail, c.Unit.VCenter,
                            "", "", "", "", "", 0, 0, 0, 0))
                        .ToList();
                    var notes = new List<string>(result.Notes);
                    // Ok stays true in both empty cases below, so the notes are what tell the user
                    // why there is nothing to pick.
                    if (rows.Count == 0)
                    {
                        notes.Add($@"{was.Cluster} was not found in {vc}.");
                    }
                    else if (clusters.Count == 0)
                    {
                        notes.Add($"Every host of {was.Cluster} is already on its image: " +
                                  "there is nothing to run again.");
                    }
                    return new LookupResult(true, clusters, notes, "", false);
                }
                // SelectAll ticks the single offered row up front, so the user only has to
                // confirm.
                var pick = new PickDialog(this, "Run it again",
                    $"Run {lane.Cluster} again?", $"Read from {vc} now. Nothing there is changed. Hosts already on the image are left alone; the rest are named to the script. Same settings as this run: {JobWords(group.Choices)}, {(group.Choices.Live ? "LIVE" : "dry run")}.",
                    false, LookupAgain)
                { SelectAll = true };
                // A confirmed pick still returns here when again is null, that is, when the lookup
                // offered no choice.
                if (pick.ShowDialog() != true || pick.Picked.Count == 0 || again == null)
                    return;
                var job = again!;
                // Checks this one job against the rows just read, using the group's restart
                // choice. cap goes into the confirmation text and later into NoteShort.
                var cap = ShortOfResources(readRows, new[] { job }, group.Choices.Restart);
                // Only a live run asks for confirmation. A dry run goes ahead without it.
                if (group.Choices.Live && !ConfirmAdd(group.Choices,
                    new List<string> { "  " + job.Cluster + ": " + job.Words },
                    group.AtOnceWords, true,
                    finished, ShortWords(cap, vc, group.Choices.SingleHost)))
                    return;

                // The run is still open and is still the same group: the job is handed to that
                // group in place.
                if (!finished && ReferenceEquals(group, this.group))
                {
                    if (!group.Rerun(lane, job))
                    {
                        // The message depends on DrsLeft: a non-empty value means DRS could not be
                        // restored, so this run can take no rerun of the cluster. Otherwise the
                        // refusal is one of the passing cases the message lists.
                        MessageBox.Show(this,
                            lane.DrsLeft.Length > 0
                                ? $"{lane.Cluster} cannot be run again in this run: its DRS could not be put back as it was. Set DRS back by hand first (its row says what to set), then start a new run for it."
                                : $"{lane.Cluster} cannot be run again just now: it is already running or waiting again, its DRS is still being put back, or the run has been told to exit.",
                            "Run it again", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    NoteShort(cap, vc, group.Choices.SingleHost, group.Choices.Live, new[] { job.Cluster });
                    return;
                }
                // Reached while the run is open only when the group was swapped during the dialog;
                // in that case nothing is started.
                if (!finished)
                    return;
                // The run has finished, so a fresh run is started for this one unit. It copies the
                // Live, SingleHost, AtOnce, Associate, Restart and Image choices and lists only
                // the job's vCenter.
                var previous = group.Choices;
                // Set before StartRun is called, so the unit is already in place when the new run
                // begins.
                pendingUnits = new List<WorkUnit> { job };
                StartRun(new RunChoices
                {
                    VCenters = new()
                    {
                        job.VCenter,
                    },
                    Live = previous.Live, SingleHost = previous.SingleHost, AtOnce = previous.AtOnce,
                    Associate = previous.Associate, Restart = previous.Restart, Image = previous.Image,
                }, new Dictionary<string, string>());
                model?.Note($"This run was started with Run this cluster again, for {job.Cluster} ({job.Words}), with the settings of the run before it.", "you");
                NoteShort(cap, vc, previous.SingleHost, previous.Live, new[] { job.Cluster });
            }
            finally
            {
                // Runs even after an early return or an exception, so the next Run it again is
                // never blocked.
                rerunOpen = false;
                group.KeepOpen = false;
                Refresh();
            }
        }
        private bool ReconSingle => run != null && group == null && model != null && tool.Kind == ToolKind.Patching
            && model.Choices.Live && settings.HostReconnect && (!SelfTest.IsStandIn(CurrentScript) || reconFakeRun.Length > 0);
        /// <summary>
        /// Resets the reconnect state of a run with no group. The watch is stopped, reconSerial is
        /// set to -1 so the first real cluster serial counts as new, and the typed and declined
        /// root sign-ins are forgotten.
        /// </summary>
        private void StartReconSingle()
        {
            StopReconnects();
            reconSerial = -1;
            rootTyped.Clear();
            rootDeclined.Clear();
        }
        /// <summary>
        /// Returns how many things happened in this call: 1 for stopping a stale watch, plus Pump's
        /// count or 1 for starting a watch or noting a refusal. For example, a watch started on
        /// serial 3 while the model is now on 4 is stopped (did is 1). reconSerial is still 3, so a
        /// watch for the new cluster can start in the same call, returning 2.
        /// </summary>
        private int ReconTickSingle()
        {
            if (!ReconSingle || model == null || run == null)
                return 0;
            var did = 0;
            if (recon != null && (model.ClusterSerial != reconSerial || run.Finished))
            { // a new cluster, or the run is over: this one's watch is no good
                recon.Stop();
                recon = null;
                did++;
            }
            if (recon != null)
                return did + recon.Pump();
            // Allows at most one attempt per cluster serial. Once reconSerial matches, the cluster
            // is not tried again, whether a watch was started or root was declined.
            if (run.Finished || model.Cluster.Length == 0 || model.ClusterSerial <= 0 || reconSerial == model.ClusterSerial)
                return did;
            // When DRS is handled in this run, the watch waits until DRS for this same cluster
            // serial is reported as ok or changed.
            if (DrsSingle && (drsSerial != model.ClusterSerial || drsState is not ("ok" or "changed")))
                return did;
            var fake = reconFakeRun.Length > 0;
            // Looks for a typed root sign-in whose prompt IsRootAskFor matches this cluster. The
            // key is empty if there is none.
            var key = rootTyped.Keys.FirstOrDefault(m => Model.Band.IsRootAskFor(m, model.Cluster)) ?? "";
            // With no fake file and no root typed, a declined prompt ends the attempt with one
            // warning note. If root was never asked for, the method keeps waiting.
            if (!fake && key.Length == 0)
            {
                if (!rootDeclined.Any(m => Model.Band.IsRootAskFor(m, model.Cluster)))
                    return did; // not asked for yet: watch on
                reconSerial = model.ClusterSerial;
                model.Note(ReconText.NoRoot(model.Cluster), "warn");
                return did + 1;
            }
            reconSerial = model.ClusterSerial;
            // The vCenter sign-in is found among the remembered answers by the prompt text used
            // when asking for it. If none is found, an empty user and blob are passed.
            var vc = remembered.FirstOrDefault(r => r.Message.StartsWith("vCenter account for ", StringComparison.OrdinalIgnoreCase))?.Value;
            var root = key.Length > 0 ? rootTyped[key] : null;
            if (fake)
                model.Note("TEST SETTING: with the stand-in test script, the reconnect watch reads a stand-in file (ReconFake in toolkit.json), not a vCenter.", "warn");
            recon = new HostReconnect(model, model.Cluster);
            // Without a typed root sign-in (only possible on a fake run), the user defaults to
            // root with an empty blob. ReconTiming is passed only on a fake run.
            recon.Start(LookupEngine, DrsServerSingle, Array.Empty<string>(),
                vc?.User ?? "", vc?.Blob ?? "", root?.User ?? "root", root?.Blob ?? "", settings.LookupCredential,
                reconFakeRun, fake ? settings.ReconTiming : "");
            return did + 1;
        }
        /// <summary>Stops every reconnect watch of the run: the short run's one, or each group's.</summary>
        private void StopReconnects()
        {
            // Each stop sits in its own try, so a throw from the single watch does not keep the
            // group's watches running.
            try { recon?.Stop(); } catch { }
            recon = null;
            try { group?.StopWatches(); } catch { }
        }
        private void ReconRow()
        {
            if (!settings.HostReconnect)
                Row(false, "Reconnect.", "Switched off in toolkit.json (\"HostReconnect\": false). A host that comes back Disconnected is left to the script and to you.");
            else
            {
                if (settings.ReconFake.Length > 0 && test == null && SelfTest.IsStandIn(CurrentScript))
                    Row(false, "Reconnect test setting.", "TEST SETTING: with the stand-in test script, the reconnect watch reads a stand-in file (ReconFake in toolkit.json), not a vCenter.");
                Row(true, "Reconnect.", "A host that comes back Disconnected is connected again with the ESXi root sign-in you type for its cluster: at once where vCenter recorded the weak-password error for it, otherwise after 5 minutes Disconnected. Up to 3 attempts, a minute apart. The tool never tries a wrong root password twice, and never takes a host over from another vCenter. Hosts already Disconnected before the run are left alone.");
            }
        }
        /// <summary>
        /// Adds one row for the after-cluster image check, off or on according to HostImageCheck in
        /// the settings.
        /// </summary>
        private void ImageCheckRow()
        {
            if (!settings.HostImageCheck)
                Row(false, "Check after each cluster.", "Switched off in toolkit.json (\"HostImageCheck\": false). Only the script's own closing check is shown; it compares with the image the cluster's Autodeploy rule names.");
            else
                Row(true, "Check after each cluster.", "When a cluster's run ends, its hosts are read from the vCenter again and each is checked against the target image: the image you picked or, for Restart only, the one the cluster's Autodeploy rule names. A host on it is not flagged; one that is not is flagged with both names. The tree here is brought up to date from the same read.");
        }
        /// <summary>
        /// Loads the runner from Assets\runner.gif and stitches its frames into one picture per frame, since WPF animates only the first.
        /// Its positions are in the GIF's own descriptors.
        /// </summary>
        private void LoadRunner()
        {
            try
            {
                // A missing resource leaves runnerFrames empty, so ShowRunner never moves or
                // animates the runner.
                var info = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/runner.gif"));
                if (info == null)
                    return;
                using var stream = info.Stream;
                var gif = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // The size comes from the GIF's logical screen, falling back to the first frame's
                // pixels. Every stitched frame is this size, so a partial frame lands where its
                // offset puts it.
                var width = Num(gif.Metadata, "/logscrdesc/Width", gif.Frames[0].PixelWidth);
                var height = Num(gif.Metadata, "/logscrdesc/Height", gif.Frames[0].PixelHeight);
                foreach (var frame in gif.Frames)
                {
                    var meta = frame.Metadata as BitmapMetadata;
                    var pose = new DrawingVisual();
                    using (var dc = pose.RenderOpen())
                        dc.DrawImage(frame, new Rect(Num(meta, "/imgdesc/Left", 0), Num(meta, "/imgdesc/Top", 0), frame.PixelWidth, frame.PixelHeight));
                    // 96 DPI makes one pixel equal one device-independent unit, so width and
                    // height can be used directly as the control's size.
                    var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                    bmp.Render(pose);
                    bmp.Freeze();
                    // A GIF delay is in hundredths of a second, so multiplying by 10 gives
                    // milliseconds, with a floor of 40. A delay of 6, which is also the fallback,
                    // gives 60 ms; a delay of 2 gives 20, raised to 40.
                    runnerFrames.Add((bmp, Math.Max(40, Num(meta, "/grctlext/Delay", 6) * 10)));
                }
                if (runnerFrames.Count == 0)
                    return;
                Runner.Width = width;
                Runner.Height = height;
                Runner.Source = runnerFrames[0].Bitmap;
                // Stands the runner on the bottom edge of its lane.
                Canvas.SetTop(Runner, RunnerLane.Height - height);
                // The timer starts from the first frame's delay. The Tick and SizeChanged handlers
                // are attached only once the frames have loaded.
                runnerTimer.Interval = TimeSpan.FromMilliseconds(runnerFrames[0].Delay);
                runnerTimer.Tick += RunnerTimer_Tick;
                RunnerLane.SizeChanged += RunnerLane_SizeChanged;
            }
            catch
            {
                // Any failure while decoding empties the frames and collapses the lane, so no
                // half-built runner is shown.
                runnerFrames.Clear();
                RunnerLane.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Reads one metadata value as an int. Null metadata, a missing query, or a value that
        /// cannot be converted all give the fallback.
        /// </summary>
        private static int Num(System.Windows.Media.Imaging.BitmapMetadata? meta, string query, int fallback)
        {
            try { return meta?.GetQuery(query) is { } v ? Convert.ToInt32(v) : fallback; }
            catch { return fallback; }
        }
        /// <summary>Moves the runner to the share of the run that is finished and runs its walk while the scripts are busy.</summary>
        private void ShowRunner()
        {
            if (runnerFrames.Count == 0 || model == null || RunnerLane.ActualWidth <= 0)
                return;
            // Skipped tiles do not count towards the total.
            var shown = model.Tiles.Where(t => t.State != "skip").ToList();
            // A done tile counts 1, any other tile Step/Steps capped at 1, and a tile with no
            // steps 0. For example, one tile done, one at 2 of 4 and one at 0 of 0 give 1 + 0.5 +
            // 0 = 1.5, so the share is 1.5 / 3 = 0.5.
            var steps = shown.Sum(t => t.State == "done" ? 1 : t.Steps > 0 ? Math.Min(1, (double)t.Step / t.Steps) : 0);
            var share = shown.Count == 0 ? 0 : Math.Clamp(steps / shown.Count, 0, 1);
            // Keeps the runner inside the lane. In a lane 500 wide with a runner 100 wide and a
            // share of 0.5, left is 0.5 × 400 = 200.
            var across = Math.Max(0, RunnerLane.ActualWidth - Runner.Width);
            var left = Math.Round(share * across);
            // A NaN runnerAt means there is no position yet, so the runner jumps there and any
            // running animation is cleared instead of sliding from 0. A change under one pixel
            // leaves the current slide alone.
            if (double.IsNaN(runnerAt))
            {
                Runner.BeginAnimation(Canvas.LeftProperty, null);
                Canvas.SetLeft(Runner, left);
            }
            else if (Math.Abs(left - runnerAt) >= 1)
                Runner.BeginAnimation(Canvas.LeftProperty, new System.Windows.Media.Animation.DoubleAnimation(
                    left, TimeSpan.FromMilliseconds(900)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut } });
            runnerAt = left;
            // The runner walks only while the run is open, in its running phase, and not waiting
            // on the user. When it stops, it goes back to the first frame.
            var running = !finished && model.Phase == "running" && !model.NeedsYou;
            if (running && !runnerTimer.IsEnabled)
                runnerTimer.Start();
            else if (!running && runnerTimer.IsEnabled)
            {
                runnerTimer.Stop();
                runnerFrame = 0;
                Runner.Source = runnerFrames[0].Bitmap;
            }
        }
        /// <summary>
        /// Key of the choices the scope ticks are judged by: a or r for associate or restart-only,
        /// then the trimmed image name. ShowScopeState compares it with scopeJudgedBy.
        /// </summary>
        private string ScopeJudgedNow =>
            (EsxiAssociate ? "a|" : "r|") + EsxiImageBox.Text.Trim();
        private bool Esxi => tool.Id == "esxi";
        /// <summary>
        /// pwsh is used only when ScriptRun.Pwsh returns a value, the self test's engine is not
        /// powershell, and the Windows PowerShell radio is not checked.
        /// </summary>
        private bool UsePwsh => ScriptRun.Pwsh() != null && test?.Engine != "powershell" && WinPsRadio.IsChecked != true;
        /// <summary>
        /// These two checks give three modes: restart-only turns association off, association-only
        /// turns restart off, and with neither checked both stay on.
        /// </summary>
        private bool EsxiAssociate => EsxiRestartOnly.IsChecked != true;
        private bool EsxiRestart => EsxiAssocOnly.IsChecked != true;
        private void ShowEsxiDo()
        {
            if (EsxiDoHint == null)
                return;
            // The hint follows the mode: association only, restart only, or both in order. In
            // both, a failed association stops that cluster before any host restarts.
            EsxiDoHint.Text = !EsxiRestart
                ? "Sets each host's Autodeploy image association in the clusters you ticked (Set-BulkVMHostAutoDeployImage). Nothing restarts."
                : !EsxiAssociate
                    ? "Restarts the hosts onto the image their cluster's Autodeploy rule names. The host association is left as it is."
                    : "For each cluster: first the host association (Set-BulkVMHostAutoDeployImage), then the rolling restart. If the association fails, that cluster stops before any host restarts.";
            EsxiImageHint.Text = EsxiAssociate
                ? "Exact name. It must already be used by at least one Autodeploy rule in the vCenter. Pick image… lists them. Hosts already running it are greyed out under What to patch."
                : "Optional. Only used if the script cannot read the cluster's Autodeploy rule and asks which image the hosts should be on. Hosts already on the image their cluster's rule names are greyed out under What to patch.";
            // The batch settings are shown only when hosts restart.
            if (Esxi)
                BatchPanel.Visibility = EsxiRestart ? Visibility.Visible : Visibility.Collapsed;
        }
        private void ScopeAllowDone_Changed(object sender, RoutedEventArgs e)
        {
            // IsInitialized keeps the handler idle while the window's XAML is still loading.
            if (IsInitialized)
                ShowScopeTicks();
        }
        /// <summary>
        /// The target is taken from the mode, the typed image and the image the cluster's rule
        /// names.
        /// </summary>
        private string ScopeTarget(ScopeNode cluster) =>
            ImageCheck.Target(EsxiAssociate, EsxiImageBox.Text, cluster.Image);
        private async Task<LookupResult> ReadClusterNow(WorkUnit unit)
        {
            // Gives up after five minutes. A failed read after the limit has fired is reported as
            // a timeout instead of the lookup's own message.
            using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            var result = await Lookup.Run(
                LookupEngine, "tree", unit.VCenter.Length > 0 ? unit.VCenter : scopeServer,
                signIn: scopeSignIn, ignoreCertificate: scopeTrust,
                cancel: limit.Token,
                testModules: settings.LookupModules, testCredential: settings.LookupCredential, onlyCluster: unit.Cluster, onlyDatacenter: unit.Datacenter);
            return !result.Ok && limit.IsCancellationRequested
                ? LookupResult.Fail("the vCenter did not answer within 5 minutes") : result;
        }
        /// <summary>
        /// Applies a full read to every cluster of the scope tree, matching rows by vCenter,
        /// datacenter and cluster name without case. Clusters with no rows are left as they were.
        /// Hosts missing from their cluster's rows are unticked and marked NotInCluster, and the
        /// names of those that were ticked are returned as "host (cluster)" for the caller to
        /// report.
        /// </summary>
        private List<string> ScopeTakeRows(IReadOnlyList<LookupRow> rows)
        {
            var removedNow = new List<string>();
            foreach (var vc in scopeRoots)
            {
                foreach (var dc in vc.Children)
                {
                    foreach (var cluster in dc.Children)
                    {
                        var clusterRows = rows.Where(r =>
                            r.Server.Equals(vc.Name, StringComparison.OrdinalIgnoreCase)
                            && r.Datacenter.Equals(dc.Name, StringComparison.OrdinalIgnoreCase)
                            && r.Cluster.Equals(cluster.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                        if (clusterRows.Count == 0)
                            continue;
                        // The first non-empty rule image in the cluster's rows becomes its image.
                        // If there is none, the old image is kept.
                        var item = clusterRows.Select(r => r.RuleImage).FirstOrDefault(x => x.Length > 0) ?? "";
                        if (item.Length > 0)
                            cluster.Image = item;
                        foreach (var child in cluster.Children)
                        {
                            var row = clusterRows.FirstOrDefault(x => x.Name.Equals(child.Name, StringComparison.OrdinalIgnoreCase));
                            if (row == null)
                            {
                                if (child.Ticked)
                                {
                                    removedNow.Add($"{child.Name} ({cluster.Name})");
                                    child.Ticked = false;
                                }
                                // Held is cleared as well, so MarkScopeDone cannot tick a host
                                // that has left the cluster back on.
                                child.Held = false;
                                child.Image = "";
                                child.State = "NotInCluster";
                                child.Detail = "not in this cluster any more";
                                continue;
                            }
                            child.Image = row.Image;
                            child.State = row.State;
                            child.Detail = row.Detail;
                        }
                    }
                }
            }
            return removedNow;
        }
        /// <summary>
        /// Like ScopeTakeRows, but for one unit's cluster only. The first node matching the
        /// vCenter, the datacenter (any datacenter if the unit's is empty) and the cluster name is
        /// updated, and hosts absent from the rows keep their old values instead of being marked as
        /// gone.
        /// </summary>
        private void ScopeTakeRead(WorkUnit unit, IReadOnlyList<LookupRow> rows)
        {
            var cluster = (from node in scopeRoots
                           where node.Name.Equals(unit.VCenter, StringComparison.OrdinalIgnoreCase)
                           from dc in node.Children
                           where unit.Datacenter.Length == 0 || dc.Name.Equals(unit.Datacenter, StringComparison.OrdinalIgnoreCase)
                           from child in dc.Children
                           where child.Name.Equals(unit.Cluster, StringComparison.OrdinalIgnoreCase)
                           select child).FirstOrDefault();
            if (cluster == null)
                return;
            // Rows here are matched on cluster name alone.
            var clusterRows = rows.Where(r => r.Cluster.Equals(unit.Cluster, StringComparison.OrdinalIgnoreCase)).ToList();
            var item = clusterRows.Select(r => r.RuleImage).FirstOrDefault(x => x.Length > 0) ?? "";
            if (item.Length > 0)
                cluster.Image = item;
            foreach (var child in cluster.Children)
            {
                var row = clusterRows.FirstOrDefault(x => x.Name.Equals(child.Name, StringComparison.OrdinalIgnoreCase));
                if (row == null)
                    continue;
                child.Image = row.Image;
                child.State = row.State;
                child.Detail = row.Detail;
            }
            // The ticks are redrawn only once the tick list has been built.
            if (ScopeHost.Children.Count > 0)
                ShowScopeTicks();
        }
        /// <summary>
        /// Recomputes every cluster's target and every host's done flag. While done hosts are not
        /// allowed, a ticked done host is unticked and marked Held. Once it is no longer done, or
        /// done hosts are allowed again, Held turns back into a tick. For example, a ticked host
        /// that reaches the target becomes unticked and Held; checking allow-done then ticks it
        /// again.
        /// </summary>
        private void MarkScopeDone()
        {
            var allowDone = ScopeAllowDone.IsChecked == true;
            foreach (var cluster in scopeRoots.SelectMany(v => v.Children).SelectMany(d => d.Children))
            {
                cluster.Target = ScopeTarget(cluster);
                foreach (var child in cluster.Children)
                {
                    // DoneBy is the text ImageCheck.OnTargetBy returns from the host's image and
                    // detail. An empty result means the host is not on its target.
                    child.DoneBy = ImageCheck.OnTargetBy(child.Image, child.Detail, cluster.Target);
                    child.Done = child.DoneBy.Length > 0;
                    if (child.Done && !allowDone)
                    {
                        if (child.Ticked)
                        {
                            child.Ticked = false;
                            child.Held = true;
                        }
                        continue;
                    }
                    if (child.Held)
                    {
                        child.Held = false;
                        child.Ticked = true;
                    }
                }
            }
        }
        private void PickEsxiImage_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when OneVCenter does not give a server.
            if (OneVCenter() is not { } server)
                return;
            // A single-choice pick. Only the name of the first picked profile goes into the image
            // box.
            var picked = Pick("Image profiles", "Which image profile?", "images", server, "vc",
                "vCenter account for " + server, "", multi: false);
            if (picked.Count > 0)
                EsxiImageBox.Text = picked[0].Name;
        }
        /// <summary>
        /// Shows the scope panel only for the esxi tool and sets its body, button and status from
        /// the vCenter now typed and the last read.
        /// </summary>
        private void ShowScopeState()
        {
            if (ScopePanel == null)
                return;
            ScopePanel.Visibility = Esxi ? Visibility.Visible : Visibility.Collapsed;
            if (!Esxi)
                return;
            ShowEsxiDo();
            var server = VcLines().FirstOrDefault() ?? "";
            // The tree counts as shown only if it was read from the first vCenter line now
            // entered. A different server hides it until the user connects.
            var shown = scopeRoots.Count > 0 && server.Equals(scopeServer, StringComparison.OrdinalIgnoreCase);
            ScopeBody.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            if (shown && ScopeJudgedNow != scopeJudgedBy && ScopeHost.Children.Count > 0)
                ShowScopeTicks(); // what Restart likes may now be allowed, and the clusters' images with it
            // Connect is off while a read is running or when no server is typed. During a read the
            // status text is left as the read set it.
            ScopeConnect.IsEnabled = !scopeBusy && server.Length > 0;
            ScopeConnect.Content = scopeBusy ? "Reading…" : shown ? "Read again" : "Connect";
            if (!scopeBusy)
                ScopeStatus.Text = server.Length == 0 ? "Enter the vCenter, then Connect: the tool reads every datacenter, cluster and host in its SSO domain."
                    : shown ? ScopeCounts()
                    : "Connect to read every datacenter, cluster and host in this vCenter's SSO domain. Nothing there is changed.";
        }
        private string ScopeCounts()
        {
            // Clusters are counted by walking vCenter, then datacenter, then cluster. Hosts come
            // from each root's Hosts. For example, one root with 3 clusters and 1 host reads "1
            // vCenter, 3 clusters, 1 host".
            var clusters = scopeRoots.Sum(v => v.Children.Sum(d => d.Children.Count));
            var hosts = scopeRoots.Sum(v => v.Hosts.Count());
            return $"Connected to {scopeServer}: {(scopeRoots.Count == 1 ? "1 vCenter" : scopeRoots.Count + " vCenters in the SSO domain")}, {clusters} cluster{(clusters == 1 ? "" : "s")}, {hosts} host{(hosts == 1 ? "" : "s")}.";
        }
    }
}
