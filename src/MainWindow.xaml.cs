using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Dordatra.Engine;
using Dordatra.Model;
using Microsoft.Win32;
namespace Dordatra;
public partial class MainWindow : Window
{
    // how far along the run is supposed to be before the add is made (seconds from when the run began)
    private void SelfTestAdd()
    {
        if (test == null || testAdded || model == null || finished)
        {
            return;
        }
        // For example, with AddAt at 30, nothing is added until 30 seconds have passed since
        // model.Started.
        if ((DateTime.Now - model.Started).TotalSeconds < test.AddAt)
        {
            return;
        }
        if (group != null)
        {
            if (!group.CanAdd)
            {
                return;
            }
            // The flag is set only once the add is accepted, so a refused CanAdd is tried again on
            // a later call. It is never added twice.
            testAdded = true;
            // Every added unit goes to the first vCenter the test names, or to an empty one if it
            // names none.
            var added = group.AddUnits(test.Add.Select(u => new WorkUnit(test.VCenters.FirstOrDefault() ?? "", "", u.Host, u.Expect, 0) { Expect = u.Expect }).ToList());
            model.Note($"TEST: --add asked for {string.Join(", ", test.Add.Select(u => u.Host))}; added: {(added.Count > 0 ? string.Join(", ", added) : "none")}.", "dim");
            return;
        }
        if (!CanAddSingle)
        {
            return;
        }
        testAdded = true;
        // The count is compared before and after, because QueueSingle reports nothing back.
        var before = model.ScopeQueue.Count;
        QueueSingle(model, test.Add.Select(u => u.Host).ToList());
        model.Note($"TEST: --add asked for {string.Join(", ", test.Add.Select(u => u.Host))}; added: {model.ScopeQueue.Count - before}.", "dim");
    }
    private string DrsFakeNow => !SelfTest.IsStandIn(CurrentScript) ? "" : settings.DrsFake;
    /// <summary>
    /// For a group, each flag is true if any lane still has something left with that kind of
    /// leftover.
    /// </summary>
    private string DrsByHandWords => group == null
        ? DrsText.ByHand(drsLeftLevel, drsLeftRules, drsLeftVms)
        : DrsText.ByHand(group.Lanes.Any(l => l.DrsLeft.Length > 0 && !DrsResult.Full(l.DrsWas)),
            group.Lanes.Any(l => l.DrsLeft.Length > 0 && l.DrsRules.Count > 0), group.Lanes.Any(l => l.DrsLeft.Length > 0 && l.DrsVms.Count > 0));
    private string DrsLeftSingle(DrsResult failed)
    {
        // what the vCenter says is gone out from under its own rule or member names counts
        // as a change the tool did not make: it does not go on the list to put back,
        // and it gets its own words in the end-of-run report
        var goneBy = DrsText.Gone(drsCluster, drsRules, failed.Missing, drsVms, failed.MissingVms);
        if (goneBy.Length > 0)
        {
            drsEndNotes.Add(goneBy);
        }
        // the level this run left it set to out from under it keeps the pick
        // that was made before that
        var (was, kept, keptVms, moved) = DrsText.Narrow(drsWas, drsRules, drsVms, failed);
        drsWas = was; drsRules = kept; drsVms = keptVms;
        var notes = DrsText.Left(drsCluster, was, kept, failed.Error, moved, keptVms);
        // The ledger is written only when the narrowing moved something.
        if (moved)
        {
            DrsLedger.Add(DrsServerSingle, drsCluster, was, kept, keptVms);
        }
        drsLeft = true;
        // These flags are only ever set, never cleared, within a run. StartDrsSingle clears them.
        if (!DrsResult.Full(was)) drsLeftLevel = true;
        if (kept.Count > 0) drsLeftRules = true;
        if (keptVms.Count > 0) drsLeftVms = true;
        drsEndNotes.Add(notes);
        return notes;
    }
    // one host only (Specific hosts): it still goes through the same door,
    // so DRS is set for its cluster and put back here
    private bool DrsSingle => run != null && group == null && model != null && settings.DrsCheck
        && tool.Kind == ToolKind.Patching;
    private void StartDrsSingle()
    {
        // Everything is cleared even when DRS is not checked, so nothing from an earlier run
        // reaches this run's end report.
        drsState = ""; drsCluster = ""; drsWas = "";
        drsRules = Array.Empty<DrsRule>(); drsVms = Array.Empty<DrsVm>();
        drsSerial = -1;
        drsTask = null;
        drsEndNotes.Clear();
        drsLeft = drsBlocked = drsLeftLevel = drsLeftRules = drsLeftVms = false;
        drsError = "";
        if (!DrsSingle)
        {
            return;
        }
        // The run-mode question waits until this cluster block has a settled DRS outcome, checked
        // by serial so a result from an earlier block does not count. The next-action menu waits
        // while a check, set, undo or put-back is pending, or while DRS is still changed and not
        // yet put back.
        model.HoldWhile = p => (Model.Band.RunModeAsk.IsMatch(p) && !(drsSerial == model.ClusterSerial && drsState is "ok" or "changed" or "dry" or "refused"))
            || (Model.Band.NextActionAsk.IsMatch(p) && drsState is "checking" or "setting" or "undoing" or "changed" or "restoring");
        model.HoldWhy = "the tool is still working on this cluster's DRS: checking it (and " +
            "setting it for the run where that is needed) before the script's first " +
            "question, or putting it back as it was before the script's " +
            "next-action menu";
    }
    // the host a run's engine knows the name and the sign-in for: its own fields,
    // else whichever it was shown
    private string DrsServerSingle => model?.VCenter is { Length: > 0 } ? model.VCenter : model?.Choices.VCenters.FirstOrDefault() ?? "";
    private Task<DrsResult> RunDrsRestoreSingle() => RunDrsSingle("restore",
        DrsResult.Full(drsWas) ? "" : drsWas, DrsText.Keys(drsRules), DrsText.Tokens(drsVms));
    private Task<DrsResult> RunDrsSingle(string action, string level = "", string rules = "", string vms = "")
    {
        // The first remembered entry whose message starts with this prefix is used. With none,
        // user and blob go empty, and the LookupCredential setting is passed as well.
        var have = remembered.FirstOrDefault(r => r.Message.StartsWith("vCenter account for ", StringComparison.OrdinalIgnoreCase))?.Value;
        // Each call gets a new source, so a cancel only reaches the latest call.
        drsStop = new CancellationTokenSource();
        return Drs.Run(LookupEngine, action, DrsServerSingle, drsCluster, level,
            have?.User ?? "", have?.Blob ?? "", settings.LookupCredential, drsFakeRun, rules, drsStop.Token, vms);
    }
    // The single-host form. StopBeforeHosts travels with the run, so the command window
    // stops before the first host: nothing but the cluster has happened by then, and putting
    // it back is this same put-back.
    private int DrsTickSingle()
    {
        if (!DrsSingle || model == null || run == null)
        {
            return 0;
        }
        // patching runs in several cluster blocks here as well; each new block starts again
        var live = model.Choices.Live;
        // A new block only resets state when nothing is in flight and no put-back is owed. While
        // the state is "changed" or "restoring", the previous cluster's put-back finishes first,
        // and a later tick picks up the new block.
        if (model.ClusterSerial != drsSerial && drsTask == null && drsState is not ("changed" or "restoring"))
        {
            drsSerial = model.ClusterSerial;
            drsCluster = model.Cluster;
            drsState = ""; drsWas = "";
            drsRules = Array.Empty<DrsRule>(); drsVms = Array.Empty<DrsVm>();
            // Cleared for each block, so a refusal on an earlier cluster does not stop the hosts
            // of the next one.
            model.Choices.StopBeforeHosts = false;
        }
        // once a result is set for its cluster, nothing else happens until the script's
        // own next-action menu has opened
        if (drsTask == null)
        {
            // The serial starts at -1, so no check runs until a cluster block with a name and a
            // positive serial has begun.
            if (drsState.Length == 0 && drsCluster.Length > 0 && drsSerial > 0 && !run.Finished)
            {
                drsState = "checking";
                if (drsFakeRun.Length > 0)
                    model.Note("TEST SETTING: with the stand-in test script, DRS is read from a stand-in file (DrsFake in toolkit.json), not from a vCenter.", "warn");
                model.Note(live
                    ? $"DRS: checking '{drsCluster}' before any of its hosts is touched."
                    : $"DRS: checking '{drsCluster}' (dry run: read only).", "dim");
                drsTask = RunDrsSingle("check");
                // Returns 1 when something was started or settled on this tick, and 0 when nothing
                // changed.
                return 1;
            }
            if (drsState == "changed" && model.HeldPrompt is { } h && Model.Band.NextActionAsk.IsMatch(h))
            {
                StartDrsRestoreSingle();
                return 1;
            }
            return 0;
        }
        if (!drsTask.IsCompleted)
        {
            return 0;
        }
        DrsResult r;
        // A faulted task throws an AggregateException from Result. GetBaseException gives the
        // message of the inner failure.
        try { r = drsTask.Result; } catch (Exception ex) { r = DrsResult.Fail(ex.GetBaseException().Message); }
        // The task is cleared before the switch so that any branch can start the next call in its
        // place.
        drsTask = null;
        var cluster = drsCluster;
        switch (drsState)
        {
            case "setting":
                // DRS is off even though the read succeeded, so nothing was set and nothing is
                // owed. The ledger entry goes, and the cluster is refused.
                if (r is { Ok: true, Enabled: false })
                {
                    // Nothing was changed, so there is nothing for a restart to put back.
                    DrsLedger.Remove(DrsServerSingle, cluster);
                    // what is set to change is not set after all: put the record of it down too
                    drsRules = Array.Empty<DrsRule>(); drsVms = Array.Empty<DrsVm>();
                    RefuseForDrsSingle(DrsText.TurnedOff(cluster));
                }
                else if (r.Ok && r.Changed)
                {
                    drsState = "changed";
                    drsWas = r.Was;
                    drsRules = r.Rules;
                    drsVms = r.Vms;
                    // The record is rewritten with what the set call reports was there, which can
                    // differ from what the check read.
                    DrsLedger.Add(DrsServerSingle, cluster, r.Was, r.Rules, r.Vms);
                    model.Note(DrsText.Changed(cluster, r.Was, r.Rules, "this cluster", "when the cluster ends", r.AlreadyOff, r.Vms), "you");
                }
                else if (r.Ok)
                {
                    drsState = "ok";
                    drsRules = Array.Empty<DrsRule>();
                    drsVms = Array.Empty<DrsVm>();
                    // The set call changed nothing, so the record is dropped.
                    DrsLedger.Remove(DrsServerSingle, cluster);
                    model.Note(DrsText.Fine(cluster, r), "ok");
                }
                else
                {
                    // If the set failed, the values read at the check are put back before any host
                    // is touched. The result lands in the "undoing" case.
                    drsState = "undoing";
                    drsError = r.Error;
                    // back as it was, before the run is touched at all
                    model.Note($"DRS on '{cluster}' could not be confirmed as set for this cluster ({DrsText.Plain(r.Error)}). Putting it back as it was read, before any host is touched.", "bad");
                    drsTask = RunDrsRestoreSingle();
                    return 1;
                }
                break;
            case "undoing":
                if (r.Ok)
                {
                    DrsLedger.Remove(DrsServerSingle, cluster);
                    RefuseForDrsSingle($"{DrsText.NotSet(cluster, drsError)} DRS, its rules and its VM overrides are as they were before the run.");
                }
                else
                {
                    RefuseForDrsSingle(DrsText.NotSet(cluster, drsError));
                    model.Note(DrsLeftSingle(r), "bad");
                }
                break;
            case "restoring":
                if (r.Ok)
                {
                    drsState = "restored";
                    DrsLedger.Remove(DrsServerSingle, cluster);
                    var goneS = DrsText.Gone(cluster, drsRules, r.Missing, drsVms, r.MissingVms);
                    if (goneS.Length > 0) drsEndNotes.Add(goneS);
                    var backS = DrsText.Restored(cluster, drsWas, drsRules, r.Missing, drsVms, r.MissingVms);
                    if (backS.Length > 0) model.Note(backS, r.Missing.Count > 0 || r.MissingVms.Count > 0 ? "warn" : "ok");
                }
                else
                {
                    drsState = "left";
                    model.Note(DrsLeftSingle(r), "bad");
                }
                break;
            default:
                if (!live)
                {
                    drsState = "dry";
                    var say = r switch
                    {
                        { Ok: true, Enabled: true } x => DrsText.Dry(cluster, x),
                        { Ok: true } => DrsText.OffDry(cluster, "touch"),
                        _ => DrsText.NotRead(cluster, r.Error, "touch"),
                    };
                    if (say.Length > 0)
                    {
                        drsEndNotes.Add(say);
                        model.Note(say, "warn");
                        // a settled level off here is a question the live run would be asked:
                        // the run goes on (the result ran it, and there is nothing to change
                        // off a live run), but the end report says what the real run would do
                        if (!(r is { Ok: true, Enabled: true }))
                        {
                            // Only a dry run gets here. Nothing stops it, but the end report says
                            // a live run would be refused.
                            drsBlocked = true;
                        }
                    }
                    else
                    {
                        model.Note(DrsText.Fine(cluster, r), "ok");
                    }
                }
                else if (!r.Ok)
                {
                    RefuseForDrsSingle(DrsText.NotChecked(cluster, r.Error));
                }
                else if (!r.Enabled)
                {
                    RefuseForDrsSingle(DrsText.Off(cluster));
                }
                else if (r.Automatic && r.Rules.Count == 0 && r.Vms.Count == 0)
                {
                    // already automatic with none of its own rules and no VM overrides:
                    // nothing to set, and nothing to put back
                    drsState = "ok";
                    model.Note(DrsText.Fine(cluster, r), "ok");
                }
                else if (run.Finished)
                {
                    // an out-of-the-way host at the end, when the engine runs to the list it was given
                    drsState = "ok";
                }
                else
                {
                    drsWas = r.Level;
                    drsRules = r.Rules;
                    drsVms = r.Vms;
                    // The record is written before the automate call, so a restart after a
                    // half-done set still finds what to put back. If the write fails, the run
                    // still goes on with a warning.
                    if (!DrsLedger.Add(DrsServerSingle, cluster, r.Level, r.Rules, r.Vms))
                    {
                        model.Note(DrsText.NoteNotWritten(cluster), "warn");
                    }
                    var moved = DrsLedger.TakeMovedAside();
                    if (moved != null)
                    {
                        model.Note(DrsText.NoteUnreadable(moved), "bad");
                    }
                    drsState = "setting";
                    model.Note(DrsText.Setting(cluster, r.Level, r.Rules, "this cluster", r.Vms), "dim");
                    // A level that DrsResult.Full accepts is sent as an empty string, and the
                    // restore call does the same. Only a non-full level is passed on.
                    drsTask = RunDrsSingle("automate", DrsResult.Full(drsWas) ? "" : drsWas, DrsText.Keys(drsRules), DrsText.Tokens(drsVms));
                    return 1;
                }
                break;
        }
        // Once the DRS state no longer holds the waiting prompt, the prompt is let through.
        if (model.HeldPrompt is { } p && model.HoldWhile != null && !model.HoldWhile(p))
        {
            model.Release();
        }
        return 1;
    }
    private void RefuseForDrsSingle(string why)
    {
        // StopBeforeHosts makes the command window stop before the first host. drsBlocked carries
        // the refusal into the end report.
        drsState = "refused"; drsBlocked = true; model!.Choices.StopBeforeHosts = true;
        drsEndNotes.Add(why);
        model.Note(why, "bad");
    }
    private void StartDrsRestoreSingle() { drsState = "restoring"; model?.Note(DrsText.Restoring(drsCluster, drsWas, drsRules, drsVms), "dim"); drsTask = RunDrsRestoreSingle(); }
    // true once there is nothing left to put back: no DRS check here at all, it was already
    // put back along the way, or nothing was left to change.
    // While one is still happening, a put-back that did not happen is
    // carried out before the end of the run.
    private bool DrsSingleSettledAtEnd()
    {
        if (!DrsSingle)
        {
            return true;
        }
        if (drsTask != null)
        {
            return false;
        }
        // False means the put-back has only just started, so the caller has to ask again once it
        // is done.
        if (drsState == "changed")
        {
            // it ended while its own engine window was still open and DRS was still set for it:
            // putting it back now is what the next-action menu asked, unasked
            StartDrsRestoreSingle();
            return false;
        }
        return true;
    }
    // Changes seen only after the end of the run are added to what it says now
    // (for what stays out of reach)...
    private void ApplyDrsEndSingle()
    {
        if (model == null || group != null)
        {
            return;
        }
        var done = ReconText.EndWords(model.Tiles);
        // Checking Sub for the words first keeps repeated calls from adding them twice.
        if (done != null && done.Length > 0 && !model.Sub.Contains(done, StringComparison.Ordinal))
        {
            model.ShowGroup(model.Phase, model.Headline, (model.Sub + "  " + done).Trim());
        }
        if (drsEndNotes.Count == 0 && !drsLeft)
        {
            return;
        }
        // Only one addition to the headline is chosen, in this order: something left by hand, then
        // a dry-run refusal, then a rule not switched back on, then a VM override not put back.
        var h = model.Headline + (drsLeft ? " · " + DrsByHandWords
            : drsBlocked && !model.Choices.Live ? " · a live run would be refused on DRS"
            : drsEndNotes.Any(n => n.Contains("could not be switched back on because", StringComparison.Ordinal)) ? " · a DRS rule could not be switched back on"
            : drsEndNotes.Any(n => n.Contains("could not be put back because the VM", StringComparison.Ordinal)) ? " · a VM override could not be put back"
            : "");
        model.ShowGroup(model.Phase, h, (model.Sub + "  " + string.Join("  ", drsEndNotes)).Trim());
    }
    // What can be done now is done before the record is
    // put down, so a restart finds nothing of it left and only knows because it asks.
    // Within about a minute a box needs the old way to stay open for a moment
    // while what is left is sorted out; after that nothing is parked, and the next open
    // is the recovery. A move in flight cannot be taken back, so it is waited out first.
    private List<string> RestoreDrsSingleNow(int wait = 60)
    {
        var notes = new List<string>();
        // the run's own way of looking at the cluster was asked, by the result that
        // ran it, not to finish; the run itself is set down by then
        if (drsState == "checking")
        {
            try { drsStop?.Cancel(); } catch (Exception) { }
            return notes;
        }
        try
        {
            bool onlyPutBack = false;
            if (drsState == "setting" && drsTask != null)
            {
                // Wait throws when the task faulted. Setting done to true sends a faulted task
                // down the normal result path as a failure, rather than as a timeout.
                bool done = false; try { done = drsTask.Wait(TimeSpan.FromSeconds(wait)); } catch (Exception) { done = true; }
                if (!done)
                {
                    // stopped waiting for what vCenter answered: the old way is put down where
                    // it is, and the result that runs it is asked to stop at its own next
                    // check point; the record says what was moved, so a later pass (or an open)
                    // knows the put-back has been made
                    onlyPutBack = true;
                    try { drsStop?.Cancel(); } catch (Exception) { }
                    try { drsTask.Wait(TimeSpan.FromSeconds(15)); } catch (Exception) { }
                }
                DrsResult? r;
                // IsCompletedSuccessfully is false for a task that faulted, was cancelled or is
                // still running. All three count as a failure here.
                try { r = drsTask.IsCompletedSuccessfully ? drsTask.Result : DrsResult.Fail("it was stopped"); }
                catch (Exception ex) { r = DrsResult.Fail(ex.GetBaseException().Message); }
                drsTask = null;
                if (r is { Ok: true, Enabled: false })
                {
                    // the switch-on the vCenter was meant to be given never happened,
                    // so the change is not made
                    drsState = "refused";
                    DrsLedger.Remove(DrsServerSingle, drsCluster);
                    return notes;
                }
                if (r is { Ok: true, Changed: true })
                {
                    drsState = "changed";
                    drsWas = r.Was;
                    drsRules = r.Rules;
                    drsVms = r.Vms;
                    DrsLedger.Add(DrsServerSingle, drsCluster, r.Was, r.Rules, r.Vms);
                }
                else if (r.Ok)
                {
                    // it happened before the wait ran out: there is nothing to take back
                    drsState = "ok";
                    DrsLedger.Remove(DrsServerSingle, drsCluster);
                    return notes;
                }
                else
                {
                    // what the vCenter says of what it did is not known; take back whatever
                    // is still lodged under the cluster either way
                    drsState = "changed";
                }
            }
            if (drsState == "changed")
            {
                StartDrsRestoreSingle();
            }
            // Only a put-back or undo that is actually running is waited for. Any other state has
            // nothing to wait on.
            if (drsState is not ("restoring" or "undoing") || drsTask == null)
            {
                return notes;
            }
            bool put = false;
            // The put-back gets at most 120 seconds. After that it is cancelled and reported as
            // not answered.
            try { put = drsTask.Wait(TimeSpan.FromSeconds(120)); } catch (Exception) { put = true; }
            if (!put)
            {
                // a waiting-out of these: what the old way could not give is asked,
                // once, and the ledger below tells the next open what is left
                try { drsStop?.Cancel(); } catch (Exception) { }
            }
            DrsResult rr;
            try { rr = drsTask.IsCompletedSuccessfully ? drsTask.Result : DrsResult.Fail("the put-back did not answer in time"); }
            catch (Exception ex) { rr = DrsResult.Fail(ex.GetBaseException().Message); }
            drsTask = null;
            if (rr.Ok)
            {
                drsState = "restored";
                // After a timed-out set, the entry is marked as put back rather than removed.
                if (onlyPutBack)
                {
                    // the record is down and the cluster's DRS is back as it was:
                    // the next open has nothing of it left and only knows because it asks
                    notes.Add(DrsText.StoppedAndBack(drsCluster));
                    DrsLedger.MarkPutBack(DrsServerSingle, drsCluster);
                }
                else
                {
                    DrsLedger.Remove(DrsServerSingle, drsCluster);
                }
                var goneA = DrsText.Gone(drsCluster, drsRules, rr.Missing, drsVms, rr.MissingVms);
                if (goneA.Length > 0) notes.Add(goneA);
            }
            else
            {
                drsState = "left";
                // the ledger keeps the record, so the next open tries again where it is met first
                var goneA = DrsText.Gone(drsCluster, drsRules, rr.Missing, drsVms, rr.MissingVms);
                notes.Add(DrsLeftSingle(rr));
                if (goneA.Length > 0) notes.Add(goneA);
            }
        }
        catch (Exception ex)
        {
            notes.Add($"DRS on '{drsCluster}': {ex.GetBaseException().Message}");
        }
        return notes;
    }
    // ----- what is behind the run, in a box on its own --------------------------
    // Anything that needs you, and anything that needs looking at, does not have to be read off the
    // tiles and the Lanes list. Each is one clear line with what to do about it, understandable with
    // 200 clusters in the window. No new ask is opened; the lines are
    // built from what the run already knows.
    private void NeedsYou_Click(object sender, RoutedEventArgs e) => ShowWhatIsBehind(false);
    private void Problems_Click(object sender, RoutedEventArgs e) => ShowWhatIsBehind(true);
    private void ShowWhatIsBehind(bool bad)
    {
        if (model == null)
        {
            return;
        }
        var rows = BehindRows(bad);
        if (rows.Count == 0)
        {
            // An empty list still opens the box, with one line saying there is nothing to show.
            rows.Add((bad ? "No host has a problem right now." : "Nothing is waiting for you right now.", "", "dim"));
        }
        new ListDialog(this, bad ? "Problems" : "Needs you", bad ? "What has a problem, and what to look at" : "What is waiting for you", rows).ShowDialog();
    }
    private List<(string Head, string Says, string Tone)> BehindRows(bool bad)
    {
        var rows = new List<(string Head, string Says, string Tone)>();
        if (model == null)
        {
            return rows;
        }
        // A script asking a question, or a sign-in being asked for, both of them wait on you
        if (!bad)
        {
            if (group != null)
            {
                // More than one cluster can be asking at once; the card only carries the first,
                // so each of the rest is named here and will come up on its own in turn.
                var asking = group.Lanes.Where(l => l.QuestionShown != null).OrderBy(l => l.QuestionSince).ToList();
                for (var i = 0; i < asking.Count; i++)
                {
                    rows.Add((asking[i].Label + ": the script is asking a question",
                        asking[i].QuestionShown!.Says + "\n" + (i == 0
                            ? "Answer it in the Needs you card on the right."
                            : "It comes up in the Needs you card on the right once the question before it is answered."), "ask"));
                }
            }
            else if (model.Question != null)
            {
                rows.Add(("The script is asking a question", model.Question.Says + "\nAnswer it in the Needs you card on the right.", "ask"));
            }
            if (model.Notice.Length > 0)
            {
                rows.Add(("A sign-in is being asked for", model.Notice, "ask"));
            }
        }
        // A host or a cluster that cannot go ahead: in what it needs, what to look at, and the way out
        foreach (var t in model.Tiles.Where(t => t.State == (bad ? "bad" : "ask")).OrderBy(t => t.Group, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The group is left off the row name when it is empty or is "Hosts".
            rows.Add((t.Name + (t.Group.Length > 0 && t.Group != "Hosts" ? "  ·  " + t.Group : ""),
                string.Join("\n", new[] { t.Status, t.Detail, t.Recon }.Where(x => !string.IsNullOrWhiteSpace(x))),
                bad ? "bad" : "ask"));
        }
        // A cluster that ended without finishing: a host it was working on may still be
        // in Maintenance mode.
        if (bad && group != null)
        {
            // Lanes that finished, were replaced or were cancelled are left out. Only final lanes
            // that stopped short are listed.
            foreach (var l in group.Lanes.Where(l => l.Cluster.Length > 0 && l.Final && l.State != "done" && !l.Replaced && !l.Cancelled))
            {
                rows.Add(("Cluster " + l.Cluster,
                    (l.State == "failed" ? "Its script ended with an error" : "It stopped") + (l.Why.Length > 0 ? ": " + l.Why : ".")
                    + "\nA host it was working on may still be in Maintenance mode: check its hosts in vCenter."
                    + (l.Unit != null ? "\nTo carry on with this cluster, use Run this cluster again on its row under Clusters." : ""), "bad"));
            }
        }
        // A one-cluster run that stopped without going a step further: Lanes is left blank
        // there, but the box still names what was left.
        if (bad && group == null)
        {
            foreach (var (c, why) in model.StoppedClusters)
            {
                // A cluster with no name is shown as "in hand".
                rows.Add(("Cluster " + (c.Length > 0 ? c : "in hand"),
                    "It stopped" + (why.Length > 0 ? ": " + why : ".") + "\nA host it was working on may still be in Maintenance mode: check its hosts in vCenter.\nTo carry on with this cluster, pick it again when the script asks for the next action, or start a new run for it.", "bad"));
            }
        }
        return rows;
    }
    // whether the cluster is in reach: it has to be a row the run still knows, and not a test run
    private bool CanRerunLane(Lane lane) => test == null && !rerunOpen && group != null && lane.Unit != null && lane.Cluster.Length > 0
        && (!finished ? group.CanRerun(lane) : lane.Final && lane.State != "done" && !lane.Replaced);
}
