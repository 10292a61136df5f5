using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dordatra.Engine;

namespace Dordatra.Model;

/// <summary>The word the band's counts use for a finished cluster.</summary>
public static class GroupCount
{
    /// <summary>"done", or "on the image" where the Autodeploy tool says so.</summary>
    public static string DoneWords { get; set; } = "done";
}

/// <summary>
/// Several clusters at once: one copy of the script per cluster, each in its own lane, at most
/// Choices.AtOnce of them running and the rest waiting their turn. Each lane does what the
/// window does for a single run (DRS, the reconnect watch, the check after the run), and the
/// window's own model shows them all together.
/// </summary>
public sealed class Band
{
    /// <summary>
    /// Matches only when the prompt line begins with this phrase, in any letter case. The \b
    /// keeps longer words such as "modes" from matching.
    /// </summary>
    public static readonly Regex RunModeAsk = new(@"^Select run mode\b", RegexOptions.IgnoreCase);
    public static readonly Regex NextActionAsk = new(@"^Select next action\b", RegexOptions.IgnoreCase);

    /// <summary>Whether a remembered password was asked for this cluster's ESXi root, as the reconnect watch words it.</summary>
    public static bool IsRootAskFor(string message, string cluster) =>
        message.StartsWith("ESXi root password", StringComparison.OrdinalIgnoreCase)
        && message.Contains("'" + cluster + "'", StringComparison.OrdinalIgnoreCase);

    private const string HoldWords = "the tool is still working on this cluster's DRS: checking it (and " +
        "setting it for the run where that is needed) before the script's first " +
        "question, or putting it back as it was before the script's " +
        "next-action menu";

    private readonly ToolDef tool;
    private readonly string script, engine, drsFake, reconFake;
    private readonly Settings settings;
    private readonly SelfTest? test;
    private readonly RunModel combined;
    private readonly Dictionary<string, string> ps;
    private readonly Action<ScriptRun, Lane?, string, string> queueSignIn;
    private readonly Func<SignIn?> vcSignIn;
    private readonly List<Lane> lanes = new();
    private readonly List<WorkUnit> queue = new();
    private readonly List<string> picked = new();
    /// <summary>The lanes' tiles already on the window's board.</summary>
    private readonly HashSet<TileVm> onBoard = new();
    private int lastNo;
    private Lane? shownLane;
    private Question? shownFrom;

    public Band(ToolDef tool, string script, string engine, Settings settings, SelfTest? test,
                string drsFake, string reconFake, RunModel combined, RunChoices choices,
                Dictionary<string, string> ps, List<WorkUnit>? units,
                Action<ScriptRun, Lane?, string, string> queueSignIn, Func<SignIn?> vcSignIn)
    {
        this.tool = tool;
        this.script = script;
        this.engine = engine;
        this.settings = settings;
        this.test = test;
        this.drsFake = drsFake;
        this.reconFake = reconFake;
        this.combined = combined;
        Choices = choices;
        this.ps = ps;
        this.queueSignIn = queueSignIn;
        this.vcSignIn = vcSignIn;
        if (units is { Count: > 0 })
        {
            // The clusters are known at once: every unit waits its turn, in order.
            PickDone = true;
            foreach (var u in units)
            {
                queue.Add(u);
                picked.Add(u.Cluster);
            }
            StartQueued();
        }
        else
        {
            // The script lists the clusters itself; its pick comes to Needs you from this lane.
            StartLane(null);
        }
    }

    /// <summary>Every lane made, in creation order, replaced and finished ones too.</summary>
    public IReadOnlyList<Lane> Lanes => lanes;
    /// <summary>Lanes whose script is still running.</summary>
    public IEnumerable<Lane> Active => lanes.Where(l => !l.Final && !l.Replaced);
    /// <summary>What the run was started with; each lane runs on its own copy.</summary>
    public RunChoices Choices { get; }
    /// <summary>Whether the band's clusters are known: at once from units, after the pick otherwise.</summary>
    public bool PickDone { get; private set; }
    /// <summary>Every cluster taken into the band.</summary>
    public IReadOnlyList<string> Picked => picked;
    /// <summary>The clusters waiting their turn, first to start first.</summary>
    public IReadOnlyList<string> Queue => queue.Select(u => u.Cluster).ToList();
    /// <summary>Every cluster was told to exit: nothing more starts.</summary>
    public bool ExitAll { get; private set; }
    /// <summary>While set the band is not over, so a cluster can still be run again in it.</summary>
    public bool KeepOpen { get; set; }
    /// <summary>Reads a cluster's hosts again after its run: the window's own read, with the sign-in and trust of Connect.</summary>
    public Func<WorkUnit, Task<LookupResult>>? ReadCluster { get; set; }
    /// <summary>Brings the window's tree up to date from the read after a cluster's run.</summary>
    public Action<WorkUnit, IReadOnlyList<LookupRow>>? TakeRead { get; set; }

    /// <summary>How many clusters run at once, in words that start lower case.</summary>
    public string AtOnceWords => Choices.AtOnce > 0
        ? (Choices.AtOnce == 1 ? "one cluster at a time" : $"up to {Choices.AtOnce} clusters at the same time")
        : "every cluster you tick at the same time";

    /// <summary>Over: every lane finished, nothing left to start, and nothing of DRS or the check still pending.</summary>
    public bool Final => !KeepOpen && lanes.All(l => l.Final || l.Replaced) && (queue.Count == 0 || ExitAll)
        && !lanes.Any(l => l.DrsTask != null || l.Drs == "changed" || l.CheckTask != null);

    /// <summary>Whether AddUnits would take clusters now.</summary>
    public bool CanAdd => PickDone && !ExitAll && !Final;

    private bool DrsOn => settings.DrsCheck && tool.Kind == ToolKind.Patching && Choices.Restart;

    private bool ReconOn => Choices.Live && Choices.Restart && settings.HostReconnect
        && (!SelfTest.IsStandIn(script) || reconFake.Length > 0);

    private bool CheckOn => ReadCluster != null && Choices.Live && Choices.Restart && settings.HostImageCheck
        && (!SelfTest.IsStandIn(script) || settings.ImageCheckTest);

    /// <summary>The model that asks for the lane: the pre-check's while it runs, the batch run's otherwise.</summary>
    private static RunModel AskingModel(Lane l) => l.Assoc == "running" && l.PreModel != null ? l.PreModel : l.Model;

    /// <summary>A short count of the clusters by state, replaced lanes left out.</summary>
    public string Tally()
    {
        var kept = lanes.Where(l => !l.Replaced).ToList();
        var parts = new[]
        {
            (kept.Count(l => !l.Final), "running"),
            (queue.Count, "waiting"),
            (kept.Count(l => l.State == "done"), GroupCount.DoneWords),
            (kept.Count(l => l.State == "stopped"), "stopped"),
            (kept.Count(l => l.State == "failed"), "failed"),
        }.Where(p => p.Item1 > 0).Select(p => p.Item1 + " " + p.Item2).ToList();
        return parts.Count == 0 ? "" : string.Join(", ", parts) + ".";
    }

    /// <summary>
    /// For the cluster's lane: hosts back in service (or checked, in a dry run), hosts, and hosts
    /// out of service. For a cluster still waiting only the hosts, from its unit.
    /// </summary>
    public (int, int, int) HostCounts(string cluster)
    {
        var lane = lanes.LastOrDefault(l => !l.Replaced && l.Cluster.Equals(cluster, StringComparison.OrdinalIgnoreCase));
        if (lane != null)
        {
            var here = lane.Model.Tiles.Where(t => t.State != "skip").ToList();
            // In a dry run, a host that reached its last step counts as back.
            return (here.Count(t => t.BackInService || t.State == "dry" && t.Step >= t.Steps), here.Count, here.Count(t => t.Out));
        }
        var u = queue.FirstOrDefault(x => x.Cluster.Equals(cluster, StringComparison.OrdinalIgnoreCase));
        return u == null ? (0, 0, 0) : (0, u.Expect.Count > 0 ? u.Expect.Count : u.Hosts.Count > 0 ? u.Hosts.Count : u.HostsInCluster, 0);
    }

    // ----- lanes ------------------------------------------------------------------------

    /// <summary>Makes and starts the lane for a unit, or for the script's own pick when there is none.</summary>
    private void StartLane(WorkUnit? u)
    {
        var vc = u is { VCenter.Length: > 0 } ? u.VCenter : Choices.VCenters.FirstOrDefault() ?? "";
        var choices = new RunChoices
        {
            Live = Choices.Live, SingleHost = Choices.SingleHost, Associate = Choices.Associate,
            Restart = Choices.Restart, Image = Choices.Image, AtOnce = Choices.AtOnce, LogFolder = Choices.LogFolder,
            VCenters = new[] { vc }.Concat(Choices.VCenters).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            // "Select next action" then ends this copy of the script once its cluster is done.
            OneCluster = true,
        };
        var model = new RunModel(tool, choices);
        if (u != null)
        {
            model.TileGroup = u.Cluster;
            model.ScopeQueue.Enqueue(u.Cluster);
            model.ScopeDatacenter = u.Datacenter;
        }
        var lane = new Lane { No = ++lastNo, Run = new ScriptRun(script, engine), Model = model, Unit = u, Cluster = u?.Cluster ?? "", VCenter = vc };
        lanes.Add(lane);
        if (DrsOn)
        {
            // The run mode waits for this cluster's DRS outcome; the next-action menu waits while
            // DRS is being worked on or is still to be put back.
            model.HoldWhile = p => (RunModeAsk.IsMatch(p) && lane.Drs is not ("ok" or "changed" or "dry" or "refused"))
                || (NextActionAsk.IsMatch(p) && lane.Drs is "checking" or "setting" or "undoing" or "changed" or "restoring");
            model.HoldWhy = HoldWords;
        }
        if (Choices.Associate && lane.Cluster.Length > 0)
        {
            // Step 1: the host association for the cluster, with the rules tool's hosts script.
            var rules = Tools.All.First(t => t.Id == "rules");
            lane.Pre = new ScriptRun(settings.ScriptFor(rules, "hosts"), engine);
            lane.PreModel = new RunModel(rules, new RunChoices { Live = Choices.Live, Job = "hosts", Target = lane.Cluster, Image = Choices.Image, VCenters = [vc] }) { TileGroup = lane.Cluster };
            lane.Assoc = "running";
            var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["VCenter"] = vc, ["Location"] = lane.Cluster, ["ImageProfileName"] = Choices.Image };
            if (Choices.Live) p["Apply"] = "true";
            Launch(lane, lane.Pre, rules.ProbesJson, p, "");
            return;
        }
        Launch(lane, lane.Run, tool.ProbesJson, RunParams(lane), tool.SharePattern);
    }

    /// <summary>The script's parameters for the lane: a unit naming only some hosts hands them over as HostNames.</summary>
    private Dictionary<string, string> RunParams(Lane lane)
    {
        var p = new Dictionary<string, string>(ps);
        if (lane.Unit is { Whole: false } u) p["HostNames"] = string.Join(",", u.Hosts);
        return p;
    }

    private void Launch(Lane lane, ScriptRun run, string probes, Dictionary<string, string> p, string share)
    {
        try
        {
            run.Start(probes, p, test?.CredentialsJson(), share);
        }
        catch (Exception ex)
        {
            lane.Model.Note("The script could not be started: " + ex.Message, "bad");
            if (run == lane.Pre) lane.Assoc = "failed";
            lane.State = "failed";
            lane.Why = "its script could not be started: " + ex.Message;
        }
    }

    /// <summary>The per-tick pump: every lane, then the queue, the card, the keys and the headline. Returns how much changed.</summary>
    public int Tick()
    {
        var did = 0;
        foreach (var lane in lanes.ToList())
        {
            if (lane.Replaced) continue;
            did += TickLane(lane);
        }
        did += StartQueued();
        did += Surface();
        Headline();
        return did;
    }

    /// <summary>Starts queued lanes while there is room, first in first.</summary>
    private int StartQueued()
    {
        var did = 0;
        while (!ExitAll && queue.Count > 0 && (Choices.AtOnce <= 0 || lanes.Count(l => !l.Final && !l.Replaced) < Choices.AtOnce))
        {
            var u = queue[0];
            queue.RemoveAt(0);
            StartLane(u);
            did++;
        }
        return did;
    }

    private int TickLane(Lane lane)
    {
        var did = 0;
        if (lane.Pre != null && lane.PreModel != null)
        {
            did += Drain(lane, lane.Pre, lane.PreModel, true);
            if (lane.Assoc == "running" && lane.Pre.Finished)
            {
                EndModel(lane.PreModel, lane.Pre);
                lane.Assoc = lane.PreModel.Phase == "done" && lane.PreModel.Count("bad") == 0 ? "done" : "failed";
                if (lane.Assoc == "failed" && !lane.Final)
                {
                    lane.State = lane.PreModel.Phase == "failed" ? "failed" : "stopped";
                    lane.Why = "its host association did not finish" + (lane.PreModel.Sub.Length > 0 ? " (" + lane.PreModel.Sub + ")" : "") + ", so no host was restarted";
                }
                else if (!lane.Final && Choices.Restart && !lane.ExitAsked)
                {
                    Launch(lane, lane.Run, tool.ProbesJson, RunParams(lane), tool.SharePattern);
                }
                else if (!lane.Final)
                {
                    // Association only ends here; so does a lane told to exit safely during step 1.
                    (lane.State, lane.Why) = Choices.Restart ? ("stopped", "you asked it to exit safely, so no host was restarted after its host association") : ("done", "");
                }
                did++;
            }
        }
        did += Drain(lane, lane.Run, lane.Model, false);
        // The batch run has ended: the end event is written for it when the script left none,
        // and the lane ends from its outcome unless it was already ended (a cancelled root password).
        if (lane.Run.ProcessId != 0 && lane.Run.Finished && (lane.Model.Phase == "running" || !lane.Final))
        {
            EndModel(lane.Model, lane.Run);
            if (!lane.Final) (lane.State, lane.Why) = lane.Model.Outcome();
            did++;
        }
        did += DrsTick(lane) + ReconTick(lane) + CheckTick(lane);
        // New lines, rows and tiles go to the window's model.
        var log = lane.Model.Log;
        for (; lane.LogSeen < log.Count; lane.LogSeen++) combined.AddLine(log[lane.LogSeen] with { Text = lane.Label + ": " + log[lane.LogSeen].Text });
        if (lane.PreModel != null)
            for (; lane.PreLogSeen < lane.PreModel.Log.Count; lane.PreLogSeen++)
                combined.AddLine(lane.PreModel.Log[lane.PreLogSeen] with { Text = lane.Label + ": " + lane.PreModel.Log[lane.PreLogSeen].Text });
        for (; lane.SummarySeen < lane.Model.Summary.Count; lane.SummarySeen++) combined.AddSummary(lane.Model.Summary[lane.SummarySeen]);
        // Association only: the association's hosts are the board.
        var tiles = !Choices.Restart && lane.PreModel != null ? lane.PreModel.Tiles : lane.Model.Tiles;
        foreach (var t in tiles)
            if (onBoard.Add(t)) combined.Tiles.Add(t);
        if (lane.Final && lane.FinishedSaid == 0)
        {
            lane.FinishedSaid = 1;
            combined.Note(lane.Label + ": " + (lane.State == "done" ? GroupCount.DoneWords + "." : (lane.State == "failed" ? "ended with an error" : "stopped") + (lane.Why.Length > 0 ? ": " + lane.Why : ".")),
                lane.State == "done" ? "ok" : "bad");
            did++;
        }
        return did;
    }

    /// <summary>The run's events into its model, sign-in requests to the window, and the model's answers typed to the run.</summary>
    private int Drain(Lane lane, ScriptRun run, RunModel model, bool pre)
    {
        // A run not started has nothing to say, and its model no silence to report.
        if (run.ProcessId == 0) return 0;
        var did = 0;
        while (run.Events.TryDequeue(out var e))
        {
            did++;
            if (e.T == "signin") SignInAsked(lane, run, pre, e.Str("m"), e.Str("user"));
            else model.Apply(e);
            // A sign-in the script asks in its own console: the console is shown until it is given.
            if (e.T == "cred" && model.CredInConsole)
            {
                lane.ConsoleForCred = true;
                run.SetConsole(true);
            }
            else if (e.T == "credDone" && lane.ConsoleForCred)
            {
                lane.ConsoleForCred = false;
                run.SetConsole(false);
            }
        }
        while (model.Outbox.TryDequeue(out var a)) Type(run, model, a.Answer);
        model.Tick();
        if (did > 0) combined.Heard();
        return did;
    }

    /// <summary>Types an answer into a lane's script, as the window's Type does for one script.</summary>
    internal static void Type(ScriptRun run, RunModel model, string text)
    {
        try
        {
            run.Answer(text);
        }
        catch (Win32Exception e)
        {
            model.Note("Could not type the answer: " + e.Message, "bad");
        }
    }

    /// <summary>Writes the end event for a run that exited without one, as the window's Finish does.</summary>
    private static void EndModel(RunModel model, ScriptRun run)
    {
        if (model.Phase != "running") return;
        using var code = JsonDocument.Parse("{\"t\":\"end\",\"code\":" + run.ExitCode + ",\"at\":\"" + DateTime.Now.ToString("HH:mm:ss") + "\"}");
        model.Apply(new EngineEvent(code.RootElement.Clone()));
    }

    // ----- the card, the keys, the headline -----------------------------------------------

    /// <summary>The oldest asking lane's question goes on the window's card, the lanes' keys beside it, and the first sign-in notice.</summary>
    private int Surface()
    {
        var did = 0;
        foreach (var l in lanes)
        {
            var q = l.Final || l.Replaced ? null : AskingModel(l).Question;
            if (ReferenceEquals(q, l.QuestionSeen)) continue;
            l.QuestionSeen = q;
            l.QuestionShown = q;
            if (q != null) l.QuestionSince = DateTime.Now;
            did++;
        }
        var asking = lanes.Where(l => l.QuestionShown != null).OrderBy(l => l.QuestionSince).ToList();
        var first = asking.FirstOrDefault();
        if (first == null)
        {
            if (shownLane != null) combined.ShowQuestion(null!);
            shownLane = null;
            shownFrom = null;
        }
        else if (first != shownLane || first.QuestionShown != shownFrom)
        {
            // A new object only when the lane or its question changes: the self-test answers each once.
            var q = first.QuestionShown!;
            combined.ShowQuestion(new Question
            {
                Kind = q.Kind, Prompt = q.Prompt, Title = q.Title, FreeText = q.FreeText, Multi = q.Multi, Secure = q.Secure,
                Choices = q.Choices, Rows = q.Rows, Context = q.Context,
                Owner = first.Label, LaneNo = first.No, AlsoWaiting = asking.Count - 1,
            });
            shownLane = first;
            shownFrom = q;
            did++;
        }
        combined.ShowKeys(Active.SelectMany(l => AskingModel(l).Keys.Select(k => new Choice(k.Answer, l.Label + ": " + k.Label, l.No.ToString()))).ToList());
        var waiting = Active.FirstOrDefault(l => l.Model.Notice.Length > 0);
        combined.ShowNotice(waiting == null ? "" : waiting.Label + ": " + waiting.Model.Notice, false);
        return did;
    }

    private void Headline()
    {
        if (!Final)
        {
            combined.ShowGroup("running", shownLane != null ? "Needs you: " + shownLane.Label : "Running " + AtOnceWords, Tally());
            return;
        }
        var kept = lanes.Where(l => !l.Replaced).ToList();
        var phase = kept.Any(l => l.State == "failed") ? "failed" : kept.Count > 0 && kept.All(l => l.State == "done") ? "done" : "stopped";
        var head = phase switch { "done" => "Finished", "failed" => "Finished, with a cluster that ended with an error", _ => "Finished, with a cluster that stopped" };
        if (lanes.Any(l => l.DrsLeft.Length > 0))
            head += " · " + DrsText.ByHand(lanes.Any(l => l.DrsLeft.Length > 0 && !DrsResult.Full(l.DrsWas)),
                lanes.Any(l => l.DrsLeft.Length > 0 && l.DrsRules.Count > 0), lanes.Any(l => l.DrsLeft.Length > 0 && l.DrsVms.Count > 0));
        var sub = (Tally() + "  " + (ReconText.EndWords(combined.Tiles) ?? "")).Trim();
        combined.ShowGroup(phase, head, sub);
    }

    /// <summary>The lane whose question is on the card.</summary>
    public Lane? Owner(Question? q) => q == null ? null : lanes.FirstOrDefault(l => l.No == q.LaneNo && l.QuestionShown != null);

    /// <summary>The lane a key on the window's model came from: its number rides in the hint.</summary>
    public Lane? LaneFor(Choice key) => lanes.FirstOrDefault(l => l.No.ToString() == key.Hint);

    /// <summary>
    /// The band's clusters from the script's own pick: the lane takes the first, and the rest
    /// wait their turn, each in its own copy of the script. Returns the answer for the script.
    /// </summary>
    public string AnswerPick(Lane lane, List<PickRow> rows)
    {
        if (rows.Count == 0) return "";
        PickDone = true;
        picked.Clear();
        picked.AddRange(rows.Select(r => r.Name));
        var units = rows.Select(r => new WorkUnit(r.VCenter.Length > 0 ? r.VCenter : Choices.VCenters.FirstOrDefault() ?? "", r.Datacenter, r.Name, new List<string>(),
            int.TryParse(r.Info.Split(' ')[0], out var n) ? n : 0)).ToList();
        lane.Cluster = rows[0].Name;
        lane.VCenter = units[0].VCenter;
        lane.Unit = units[0];
        lane.Model.TileGroup = rows[0].Name;
        queue.AddRange(units.Skip(1));
        return lane.Model.AnswerPick([rows[0]]);
    }

    /// <summary>Types the answer to the lane's question, as Send does for one script, and takes the question off the card.</summary>
    public void Answer(Lane lane, string text, string shown)
    {
        var model = AskingModel(lane);
        Type(lane.Asking, model, text);
        model.Answered(shown);
        lane.QuestionShown = null;
        lane.QuestionSeen = model.Question;
        Surface();
    }

    /// <summary>Presses a menu key in the lane's script, as the window's PressKey does.</summary>
    public void Press(Lane lane, char key, string label)
    {
        var model = AskingModel(lane);
        try
        {
            lane.Asking.Key(key);
            model.Pressed(key.ToString(), label);
        }
        catch (Win32Exception e)
        {
            model.Note("Could not press the key: " + e.Message, "bad");
        }
    }

    // ----- sign-ins -----------------------------------------------------------------------

    private void SignInAsked(Lane lane, ScriptRun run, bool pre, string message, string user)
    {
        // Under test, the request is answered with an empty object, and no dialog is shown.
        if (test != null) { Reply(run, "{}"); return; }
        // The vCenter account given to Connect is used for every cluster, once: a second ask
        // means it was refused, and that goes to the person.
        if (tool.SharePattern.Length > 0 && Regex.IsMatch(message, tool.SharePattern) && !(pre ? lane.PreKnownTried : lane.KnownTried) && vcSignIn() is { } known)
        {
            if (pre) lane.PreKnownTried = true;
            else lane.KnownTried = true;
            lane.Model.Tell($"Sign-in given for '{message}' (user {known.User}), the one you gave to Connect. The script carries on.", "you");
            Reply(run, JsonSerializer.Serialize(new { password = known.Blob, user = known.User }));
            return;
        }
        lane.Model.ShowNotice("Sign-in needed: " + message + ". Type it in the sign-in box.", false);
        lane.Model.Note("Sign-in asked for: " + message, "ask");
        lane.Model.Tell("PAUSED: the script waits here until this sign-in is typed or cancelled in the sign-in box.", "wait");
        queueSignIn(run, lane, message, user);
    }

    /// <summary>The reply is written off the UI thread, so the dialog flow does not wait on the script.</summary>
    private static void Reply(ScriptRun to, string json) => Task.Run(() => to.Reply(json));

    /// <summary>A sign-in typed for a lane goes to its script.</summary>
    public void SignInTyped(Lane lane, string message, string user, string blob)
    {
        Reply(lane.Asking, JsonSerializer.Serialize(new { password = blob, user }));
        lane.Model.Tell($"Sign-in given for '{message}' (user {user}). The script carries on.", "you");
        lane.Model.Heard();
        lane.Model.ShowNotice("", false);
        if (IsRootAskFor(message, lane.RealCluster))
        {
            lane.RootUser = user;
            lane.RootBlob = blob;
        }
    }

    /// <summary>
    /// A sign-in cancelled for a lane. The first root password cancelled before any host is
    /// reported stops the lane's script there; any other cancel is handed to the script.
    /// </summary>
    public void SignInCancelled(Lane lane, string message, bool attempt)
    {
        lane.Model.Note("You cancelled the sign-in '" + message + "'.", "you");
        lane.Model.ShowNotice("", false);
        // Declined, and a root password typed before is dropped, so the reconnect watch does not use it.
        if (IsRootAskFor(message, lane.RealCluster)) (lane.RootDeclined, lane.RootUser, lane.RootBlob) = (true, "", "");
        if (message.StartsWith("ESXi root", StringComparison.OrdinalIgnoreCase) && !attempt && lane.Model.Tiles.Count == 0 && !lane.Asking.Finished)
        {
            lane.Cancelled = true;
            lane.State = "stopped";
            lane.Why = "you cancelled its ESXi root password, so its script was stopped before any host was touched";
            lane.Model.Note("So this cluster is not patched: its script is stopped here. It had only asked its set-up questions; no host was touched.", "warn");
            lane.Kill();
        }
        else
        {
            Reply(lane.Asking, "{\"cancel\":true}");
        }
    }

    // ----- adding, running again, taking out ---------------------------------------------

    private bool InBand(string vcenter, string cluster) =>
        lanes.Any(l => !l.Replaced && Same(l.VCenter, l.Cluster, vcenter, cluster)) || queue.Any(u => Same(u.VCenter, u.Cluster, vcenter, cluster));

    private static bool Same(string vcA, string clusterA, string vcB, string clusterB) =>
        clusterA.Equals(clusterB, StringComparison.OrdinalIgnoreCase)
        && (vcA.Length == 0 || vcB.Length == 0 || vcA.Equals(vcB, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds clusters to wait their turn, leaving out those already in the band. Returns the names added.</summary>
    public List<string> AddUnits(List<WorkUnit> units)
    {
        var added = new List<string>();
        foreach (var u in units)
        {
            if (InBand(u.VCenter, u.Cluster)) continue;
            queue.Add(u);
            picked.Add(u.Cluster);
            added.Add(u.Cluster);
        }
        if (added.Count > 0) combined.Note($"You added {string.Join(", ", added)} to this run. {(added.Count == 1 ? "It waits its turn" : "They wait their turn")} after the clusters already waiting.", "you");
        return added;
    }

    /// <summary>Whether Rerun would take the lane now.</summary>
    public bool CanRerun(Lane lane) => lane.Final && lane.State != "done" && !lane.Replaced && !ExitAll
        && !lanes.Any(l => l != lane && !l.Replaced && !l.Final && l.Cluster.Equals(lane.Cluster, StringComparison.OrdinalIgnoreCase))
        && !queue.Any(u => u.Cluster.Equals(lane.Cluster, StringComparison.OrdinalIgnoreCase))
        && lane.Drs is not ("checking" or "setting" or "undoing" or "changed" or "restoring") && lane.DrsTask == null
        && lane.DrsLeft.Length == 0;

    /// <summary>Runs a stopped cluster again in this band: its lane is replaced and the job waits its turn.</summary>
    public bool Rerun(Lane lane, WorkUnit job)
    {
        if (!CanRerun(lane)) return false;
        lane.Replaced = true;
        // Its hosts come again with the new lane.
        foreach (var t in lane.Model.Tiles.Concat(lane.PreModel?.Tiles ?? []))
        {
            combined.Tiles.Remove(t);
            onBoard.Remove(t);
        }
        queue.Add(job);
        return true;
    }

    /// <summary>Takes a waiting cluster out of the queue. False when it was not waiting.</summary>
    public bool TakeOut(string cluster, out string what)
    {
        var u = queue.FirstOrDefault(x => x.Cluster.Equals(cluster, StringComparison.OrdinalIgnoreCase));
        if (u == null)
        {
            what = "";
            return false;
        }
        queue.Remove(u);
        if (!lanes.Any(l => l.Cluster.Equals(cluster, StringComparison.OrdinalIgnoreCase))) picked.Remove(u.Cluster);
        what = $"{cluster} was taken out of the queue: it is not patched in this run.";
        return true;
    }

    // ----- ending -------------------------------------------------------------------------

    /// <summary>Asks every running cluster to exit safely; nothing more starts. Returns the lanes waiting on a question with no exit choice.</summary>
    public IReadOnlyList<Lane> ExitEverything()
    {
        ExitAll = true;
        var stuck = new List<Lane>();
        foreach (var l in Active.ToList())
            if (!l.RequestExit()) stuck.Add(l);
        return stuck;
    }

    /// <summary>Stops every lane's scripts now; nothing more starts. DRS is left to the tick or to RestoreDrsNow.</summary>
    public void KillEverything()
    {
        ExitAll = true;
        foreach (var l in lanes) l.Kill();
    }

    /// <summary>Stops every lane's reconnect watch.</summary>
    public void StopWatches()
    {
        foreach (var l in lanes)
        {
            try { l.Recon?.Stop(); } catch { }
            l.Recon = null;
        }
    }

    // ----- DRS per lane, as the window does it for a single run -------------------------------

    private Task<DrsResult> RunDrs(Lane lane, string action, string level = "", string rules = "", string vms = "")
    {
        var have = vcSignIn();
        // Each call gets a new source, so a cancel only reaches the latest call.
        lane.DrsStop = new CancellationTokenSource();
        return Drs.Run(engine, action, lane.VCenter, lane.RealCluster, level,
            have?.User ?? "", have?.Blob ?? "", settings.LookupCredential, drsFake, rules, lane.DrsStop.Token, vms);
    }

    private Task<DrsResult> RunDrsRestore(Lane lane) => RunDrs(lane, "restore",
        DrsResult.Full(lane.DrsWas) ? "" : lane.DrsWas, DrsText.Keys(lane.DrsRules), DrsText.Tokens(lane.DrsVms));

    private void StartDrsRestore(Lane lane)
    {
        lane.Drs = "restoring";
        lane.Model.Note(DrsText.Restoring(lane.RealCluster, lane.DrsWas, lane.DrsRules, lane.DrsVms), "dim");
        lane.DrsTask = RunDrsRestore(lane);
    }

    private void RefuseForDrs(Lane lane, string why)
    {
        // StopBeforeHosts makes this lane's script stop before the first host.
        lane.Drs = "refused";
        lane.DrsBlocks = true;
        lane.Model.Choices.StopBeforeHosts = true;
        lane.DrsWhy = why;
        lane.Model.Note(why, "bad");
    }

    private string DrsLeftFor(Lane lane, DrsResult failed)
    {
        var cluster = lane.RealCluster;
        // What the vCenter says is gone from under its own rule or member names is not put back.
        var goneBy = DrsText.Gone(cluster, lane.DrsRules, failed.Missing, lane.DrsVms, failed.MissingVms);
        if (goneBy.Length > 0) lane.DrsNote = goneBy;
        var (was, kept, keptVms, moved) = DrsText.Narrow(lane.DrsWas, lane.DrsRules, lane.DrsVms, failed);
        lane.DrsWas = was; lane.DrsRules = kept; lane.DrsVms = keptVms;
        var notes = DrsText.Left(cluster, was, kept, failed.Error, moved, keptVms);
        // The ledger is written only when the narrowing moved something.
        if (moved) DrsLedger.Add(lane.VCenter, cluster, was, kept, keptVms);
        lane.DrsLeft = notes;
        return notes;
    }

    private int DrsTick(Lane lane)
    {
        if (!DrsOn) return 0;
        var live = Choices.Live;
        var cluster = lane.RealCluster;
        var model = lane.Model;
        if (lane.DrsTask == null)
        {
            if (lane.Drs.Length == 0 && cluster.Length > 0 && !lane.Final && !lane.Run.Finished)
            {
                lane.Drs = "checking";
                if (drsFake.Length > 0)
                    model.Note("TEST SETTING: with the stand-in test script, DRS is read from a stand-in file (DrsFake in toolkit.json), not from a vCenter.", "warn");
                model.Note(live
                    ? $"DRS: checking '{cluster}' before any of its hosts is touched."
                    : $"DRS: checking '{cluster}' (dry run: read only).", "dim");
                lane.DrsTask = RunDrs(lane, "check");
                return 1;
            }
            // Put back at the script's next-action menu, or once its script has ended.
            if (lane.Drs == "changed" && (model.HeldPrompt is { } h && NextActionAsk.IsMatch(h) || lane.Final))
            {
                StartDrsRestore(lane);
                return 1;
            }
            return 0;
        }
        if (!lane.DrsTask.IsCompleted) return 0;
        DrsResult r;
        try { r = lane.DrsTask.Result; } catch (Exception ex) { r = DrsResult.Fail(ex.GetBaseException().Message); }
        lane.DrsTask = null;
        switch (lane.Drs)
        {
            case "setting":
                if (r is { Ok: true, Enabled: false })
                {
                    DrsLedger.Remove(lane.VCenter, cluster);
                    lane.DrsRules = Array.Empty<DrsRule>(); lane.DrsVms = Array.Empty<DrsVm>();
                    RefuseForDrs(lane, DrsText.TurnedOff(cluster));
                }
                else if (r.Ok && r.Changed)
                {
                    lane.Drs = "changed";
                    lane.DrsWas = r.Was;
                    lane.DrsRules = r.Rules;
                    lane.DrsVms = r.Vms;
                    DrsLedger.Add(lane.VCenter, cluster, r.Was, r.Rules, r.Vms);
                    model.Note(DrsText.Changed(cluster, r.Was, r.Rules, "this cluster", "when the cluster ends", r.AlreadyOff, r.Vms), "you");
                }
                else if (r.Ok)
                {
                    lane.Drs = "ok";
                    lane.DrsRules = Array.Empty<DrsRule>();
                    lane.DrsVms = Array.Empty<DrsVm>();
                    DrsLedger.Remove(lane.VCenter, cluster);
                    model.Note(DrsText.Fine(cluster, r), "ok");
                }
                else
                {
                    // If the set failed, the values read at the check are put back before any host is touched.
                    lane.Drs = "undoing";
                    lane.DrsError = r.Error;
                    model.Note($"DRS on '{cluster}' could not be confirmed as set for this cluster ({DrsText.Plain(r.Error)}). Putting it back as it was read, before any host is touched.", "bad");
                    lane.DrsTask = RunDrsRestore(lane);
                    return 1;
                }
                break;
            case "undoing":
                if (r.Ok)
                {
                    DrsLedger.Remove(lane.VCenter, cluster);
                    RefuseForDrs(lane, $"{DrsText.NotSet(cluster, lane.DrsError)} DRS, its rules and its VM overrides are as they were before the run.");
                }
                else
                {
                    RefuseForDrs(lane, DrsText.NotSet(cluster, lane.DrsError));
                    model.Note(DrsLeftFor(lane, r), "bad");
                }
                break;
            case "restoring":
                if (r.Ok)
                {
                    lane.Drs = "restored";
                    DrsLedger.Remove(lane.VCenter, cluster);
                    var goneS = DrsText.Gone(cluster, lane.DrsRules, r.Missing, lane.DrsVms, r.MissingVms);
                    if (goneS.Length > 0) lane.DrsNote = goneS;
                    var backS = DrsText.Restored(cluster, lane.DrsWas, lane.DrsRules, r.Missing, lane.DrsVms, r.MissingVms);
                    if (backS.Length > 0) model.Note(backS, r.Missing.Count > 0 || r.MissingVms.Count > 0 ? "warn" : "ok");
                }
                else
                {
                    lane.Drs = "left";
                    model.Note(DrsLeftFor(lane, r), "bad");
                }
                break;
            default:
                if (!live)
                {
                    lane.Drs = "dry";
                    var say = r switch
                    {
                        { Ok: true, Enabled: true } x => DrsText.Dry(cluster, x),
                        { Ok: true } => DrsText.OffDry(cluster, "touch"),
                        _ => DrsText.NotRead(cluster, r.Error, "touch"),
                    };
                    if (say.Length > 0)
                    {
                        lane.DrsWhy = say;
                        model.Note(say, "warn");
                        // Nothing stops a dry run, but the row says a live run would be refused.
                        if (!(r is { Ok: true, Enabled: true })) lane.DrsBlocks = true;
                    }
                    else
                    {
                        model.Note(DrsText.Fine(cluster, r), "ok");
                    }
                }
                else if (!r.Ok)
                {
                    RefuseForDrs(lane, DrsText.NotChecked(cluster, r.Error));
                }
                else if (!r.Enabled)
                {
                    RefuseForDrs(lane, DrsText.Off(cluster));
                }
                else if (r.Automatic && r.Rules.Count == 0 && r.Vms.Count == 0)
                {
                    // Already automatic with none of its own rules and no VM overrides: nothing to set or put back.
                    lane.Drs = "ok";
                    model.Note(DrsText.Fine(cluster, r), "ok");
                }
                else if (lane.Final || lane.Run.Finished)
                {
                    lane.Drs = "ok";
                }
                else
                {
                    lane.DrsWas = r.Level;
                    lane.DrsRules = r.Rules;
                    lane.DrsVms = r.Vms;
                    // The record is written before the automate call, so a restart after a half-done set still finds what to put back.
                    if (!DrsLedger.Add(lane.VCenter, cluster, r.Level, r.Rules, r.Vms))
                        model.Note(DrsText.NoteNotWritten(cluster), "warn");
                    var moved = DrsLedger.TakeMovedAside();
                    if (moved != null) model.Note(DrsText.NoteUnreadable(moved), "bad");
                    lane.Drs = "setting";
                    model.Note(DrsText.Setting(cluster, r.Level, r.Rules, "this cluster", r.Vms), "dim");
                    lane.DrsTask = RunDrs(lane, "automate", DrsResult.Full(lane.DrsWas) ? "" : lane.DrsWas, DrsText.Keys(lane.DrsRules), DrsText.Tokens(lane.DrsVms));
                    return 1;
                }
                break;
        }
        // Once the DRS state no longer holds the waiting prompt, the prompt is let through.
        if (model.HeldPrompt is { } p && model.HoldWhile != null && !model.HoldWhile(p)) model.Release();
        return 1;
    }

    /// <summary>Puts DRS back now on every lane, as the window does for a single run before it closes. Returns what to tell the person.</summary>
    public List<string> RestoreDrsNow(int wait)
    {
        var notes = new List<string>();
        foreach (var l in lanes) notes.AddRange(RestoreLaneNow(l, wait));
        return notes;
    }

    private List<string> RestoreLaneNow(Lane lane, int wait)
    {
        var notes = new List<string>();
        var cluster = lane.RealCluster;
        if (lane.Drs == "checking")
        {
            try { lane.DrsStop?.Cancel(); } catch (Exception) { }
            return notes;
        }
        try
        {
            if (lane.Drs == "setting" && lane.DrsTask != null)
            {
                bool done = false; try { done = lane.DrsTask.Wait(TimeSpan.FromSeconds(wait)); } catch (Exception) { done = true; }
                if (!done)
                {
                    // Stopped waiting for what vCenter answered: the put-back below is marked in the ledger as made.
                    lane.DrsStopped = true;
                    try { lane.DrsStop?.Cancel(); } catch (Exception) { }
                    try { lane.DrsTask.Wait(TimeSpan.FromSeconds(15)); } catch (Exception) { }
                }
                DrsResult? r;
                try { r = lane.DrsTask.IsCompletedSuccessfully ? lane.DrsTask.Result : DrsResult.Fail("it was stopped"); }
                catch (Exception ex) { r = DrsResult.Fail(ex.GetBaseException().Message); }
                lane.DrsTask = null;
                if (r is { Ok: true, Enabled: false })
                {
                    lane.Drs = "refused";
                    DrsLedger.Remove(lane.VCenter, cluster);
                    return notes;
                }
                if (r is { Ok: true, Changed: true })
                {
                    lane.Drs = "changed";
                    lane.DrsWas = r.Was;
                    lane.DrsRules = r.Rules;
                    lane.DrsVms = r.Vms;
                    DrsLedger.Add(lane.VCenter, cluster, r.Was, r.Rules, r.Vms);
                }
                else if (r.Ok)
                {
                    lane.Drs = "ok";
                    DrsLedger.Remove(lane.VCenter, cluster);
                    return notes;
                }
                else
                {
                    // What vCenter did is not known: whatever is still lodged under the cluster is taken back.
                    lane.Drs = "changed";
                }
            }
            if (lane.Drs == "changed") StartDrsRestore(lane);
            if (lane.Drs is not ("restoring" or "undoing") || lane.DrsTask == null) return notes;
            bool put = false;
            try { put = lane.DrsTask.Wait(TimeSpan.FromSeconds(120)); } catch (Exception) { put = true; }
            if (!put)
            {
                try { lane.DrsStop?.Cancel(); } catch (Exception) { }
            }
            DrsResult rr;
            try { rr = lane.DrsTask.IsCompletedSuccessfully ? lane.DrsTask.Result : DrsResult.Fail("the put-back did not answer in time"); }
            catch (Exception ex) { rr = DrsResult.Fail(ex.GetBaseException().Message); }
            lane.DrsTask = null;
            var goneA = DrsText.Gone(cluster, lane.DrsRules, rr.Missing, lane.DrsVms, rr.MissingVms);
            if (rr.Ok)
            {
                lane.Drs = "restored";
                if (lane.DrsStopped)
                {
                    notes.Add(DrsText.StoppedAndBack(cluster));
                    DrsLedger.MarkPutBack(lane.VCenter, cluster);
                }
                else
                {
                    DrsLedger.Remove(lane.VCenter, cluster);
                }
                if (goneA.Length > 0) notes.Add(goneA);
            }
            else
            {
                lane.Drs = "left";
                // The ledger keeps the record, so the next open tries again.
                notes.Add(DrsLeftFor(lane, rr));
                if (goneA.Length > 0) notes.Add(goneA);
            }
        }
        catch (Exception ex)
        {
            notes.Add($"DRS on '{cluster}': {ex.GetBaseException().Message}");
        }
        return notes;
    }

    // ----- the reconnect watch per lane ---------------------------------------------------------

    private int ReconTick(Lane lane)
    {
        if (!ReconOn) return 0;
        var did = 0;
        // The run is over: its watch is no good.
        if (lane.Recon != null && (lane.Run.Finished || lane.Final))
        {
            lane.Recon.Stop();
            lane.Recon = null;
            did++;
        }
        if (lane.Recon != null) return did + lane.Recon.Pump();
        var cluster = lane.RealCluster;
        if (lane.ReconTried || lane.Final || lane.Run.Finished || cluster.Length == 0 || lane.Model.ClusterSerial <= 0) return did;
        // With DRS handled, the watch waits until this cluster's DRS step reports ok or changed.
        if (DrsOn && lane.Drs is not ("ok" or "changed")) return did;
        var fake = reconFake.Length > 0;
        // Without a fake file, a root password is required: it waits until one is typed or declined.
        if (!fake && lane.RootUser.Length == 0)
        {
            if (!lane.RootDeclined) return did;
            lane.ReconTried = true;
            lane.Model.Note(ReconText.NoRoot(cluster), "warn");
            return did + 1;
        }
        lane.ReconTried = true;
        var vc = vcSignIn();
        if (fake)
            lane.Model.Note("TEST SETTING: with the stand-in test script, the reconnect watch reads a stand-in file (ReconFake in toolkit.json), not a vCenter.", "warn");
        lane.Recon = new HostReconnect(lane.Model, cluster);
        lane.Recon.Start(engine, lane.VCenter, Array.Empty<string>(),
            vc?.User ?? "", vc?.Blob ?? "", lane.RootUser.Length > 0 ? lane.RootUser : "root", lane.RootBlob, settings.LookupCredential,
            reconFake, fake ? settings.ReconTiming : "");
        return did + 1;
    }

    // ----- the image check after each cluster ---------------------------------------------------

    private int CheckTick(Lane lane)
    {
        if (!CheckOn || lane.Unit is not { } unit) return 0;
        if (lane.CheckTask == null)
        {
            // Once, after a batch run that really ran and was not cancelled.
            if (!lane.Final || lane.Check.Length > 0 || lane.Run.ProcessId == 0 || lane.Cancelled) return 0;
            lane.Check = "reading";
            lane.CheckTask = ReadCluster!(unit);
            return 1;
        }
        if (!lane.CheckTask.IsCompleted) return 0;
        LookupResult r;
        try { r = lane.CheckTask.Result; } catch (Exception ex) { r = LookupResult.Fail(ex.GetBaseException().Message); }
        lane.CheckTask = null;
        lane.Check = "done";
        if (!r.Ok)
        {
            lane.CheckWords = "Its hosts could not be read again to check the image: " + DrsText.Plain(r.Error) + ".";
            lane.Model.Note(lane.CheckWords, "warn");
            return 1;
        }
        var (target, _, hosts) = ImageCheck.Judge(r.Rows, unit, Choices.Associate, Choices.Image);
        TakeRead?.Invoke(unit, r.Rows);
        if (target.Length == 0)
        {
            lane.CheckWords = "No target image is named, by its Autodeploy rule or by you, so its hosts were not checked against one.";
            lane.Model.Note(lane.CheckWords, "warn");
            return 1;
        }
        var seen = 0;
        var off = new List<string>();
        foreach (var h in hosts)
        {
            // A unit that names its hosts is judged on those alone.
            if (!unit.Whole && !unit.Hosts.Contains(h.Host, StringComparer.OrdinalIgnoreCase)) continue;
            var t = lane.Model.Tiles.FirstOrDefault(x => x.Name.Equals(h.Host, StringComparison.OrdinalIgnoreCase));
            if (t == null) continue;
            seen++;
            if (h.OnTarget)
            {
                ImageCheck.ClearOffTarget(t);
                continue;
            }
            off.Add(h.Host);
            t.Attention = true;
            t.Status = "Needs attention: " + ImageCheck.OffTarget;
            t.Detail = $"It runs {(h.Image.Length > 0 ? h.Image : "an image the read did not name")}; the target is {target}.";
        }
        lane.CheckWords = off.Count == 0
            ? $"Every host checked is on the target image {target}."
            : $"{off.Count} of {seen} hosts {(off.Count == 1 ? "is" : "are")} not on the target image {target}: {string.Join(", ", off)}.";
        lane.Model.Note(lane.CheckWords, off.Count == 0 ? "ok" : "warn");
        return 1;
    }
}
