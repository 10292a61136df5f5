/*
 * Tests RunModel driven as the script host drives it. Each helper serializes an anonymous object
 * into one JSON event line: written text, asks, records, info, vCenter stages, picks, errors, the
 * end and "answered". Feed parses the lines and applies them in order. Assertions then read the
 * tiles, log, headline, sub-line, outcome, Outbox of automatic answers and the pending Question.
 * The order of events matters: group and cluster lines shape later tiles, and menu lines shape the
 * next question. A prompt answered from RunChoices goes to Outbox, not Question.
 */
using System.Text.Json;
using Dordatra.Engine;
using Dordatra.Model;
using Xunit;

namespace Dordatra.Tests;

/// <summary>RunModel fed the events the script host sends, one JSON line each.</summary>
public class RunModelTests
{
    /// <summary>
    /// Single throws unless exactly one tool has the id; a null choices becomes a fresh RunChoices.
    /// </summary>
    static RunModel Model(string tool, RunChoices? choices = null) => new(Tools.All.Single(t => t.Id == tool), choices ?? new());

    static void Feed(RunModel m, params string[] events)
    {
        // Events reach Apply one at a time, in argument order.
        foreach (var e in events) m.Apply(new EngineEvent(JsonDocument.Parse(e).RootElement));
    }

    static string Ev(object e) => JsonSerializer.Serialize(e);
    static string W(string x, string c = "") => Ev(new { t = "w", x, c, nn = false, at = "10:00:00" });
    static string Ask(string p, bool secure = false) => Ev(new { t = "ask", p, secure, at = "10:00:01" });
    /// <summary>
    /// System.Text.Json keeps the C# property names, so record fields arrive PascalCase; Batch is
    /// always "1".
    /// </summary>
    static string Rec(string Stage, string HostName, string Result, string Action = "", string Details = "") =>
        Ev(new { t = "rec", Stage, Batch = "1", HostName, Action, Result, Details, at = "10:00:02" });
    /// <summary>
    /// The inner object is serialized first, so x holds JSON inside a string and the model has to
    /// parse it a second time.
    /// </summary>
    static string Info(string Level, string Target, string Message) =>
        Ev(new { t = "info", x = Ev(new { Level, Target, Message }), at = "10:00:03" });
    /// <summary>
    /// A dictionary is needed because "Node.Name" cannot be an anonymous-type property name.
    /// </summary>
    static string Stage(string node, string stage, string detail = "", string percent = "") =>
        Ev(new Dictionary<string, string> { ["t"] = "vcstage", ["Node.Name"] = node, ["Stage"] = stage, ["Detail"] = detail, ["Percent"] = percent, ["at"] = "10:00:04" });
    static string End(int code) => Ev(new { t = "end", code, at = "10:00:05" });
    static string Answered => Ev(new { t = "answered", at = "10:00:06" });
    /// <summary>
    /// A log line must equal the text exactly; prefixes do not count.
    /// </summary>
    static bool Logged(RunModel m, string text) => m.Log.Any(l => l.Text == text);

    [Fact]
    public void PatchingRecordsTakeAHostTileBackIntoService()
    {
        var m = Model("esxi", new RunChoices { Live = true });
        // The quoted host name in the Maintenance request creates the tile, grouped under the
        // latest "Cluster:" line.
        Feed(m, W("Cluster: Prod-A"), W("Requesting Maintenance mode for 'h1.example.test'"));
        var t = m.Tiles.Single();
        Assert.Equal(("Prod-A", "work", "Going into Maintenance mode"), (t.Group, t.State, t.Status));

        Feed(m, Rec("EnterMaintenance", "h1.example.test", "Entered"), Rec("Reconnect", "h1.example.test", "Sent", "Restart host"),
            Rec("Reconnect", "h1.example.test", "Reconnected"), Rec("HostProfileCompliance", "h1.example.test", "Compliant"));
        // Step is 3 after the enter, reconnect and compliance records, and Out stays true until
        // ExitMaintenance.
        Assert.Equal((3, "work", true), (t.Step, t.State, t.Out));
        Feed(m, Rec("ExitMaintenance", "h1.example.test", "Sent"), W("Requesting Maintenance mode for 'h1.example.test'"), Rec("ClusterComplete", "", "Completed"), End(0));
        // The repeated Maintenance request after exit does not reopen the tile, which ends at step
        // 5 and done.
        Assert.Equal((5, "done", 1), (t.Step, t.State, m.InService));
        Assert.True(Logged(m, "NOW in Prod-A: 1 host back in service so far, 0 out of service."));
        Assert.Equal(("done", "Finished", "1 host back in service."), (m.Phase, m.Headline, m.Sub));
        Assert.Equal(("done", ""), m.Outcome());
        Assert.Equal(6, m.Summary.Count);
    }

    [Theory]
    [InlineData("EnterMaintenance", "", "AlreadyIn", "", "C1", "work", "In Maintenance mode")]
    [InlineData("EnterMaintenance", "", "Timeout", "", "C1", "bad", "Could not enter Maintenance mode")]
    [InlineData("IntersightAcceptReboot", "", "DryRun", "", "C1  ·  Intersight", "dry", "Dry run: would deploy the firmware")]
    [InlineData("UCSMAcknowledge", "", "Acknowledged", "", "C1  ·  UCS Manager", "work", "Firmware going on, restarting")]
    [InlineData("Reconnect", "", "NotResponding", "", "C1", "ask", "Not back yet")]
    [InlineData("HostProfileCompliance", "", "NotCompliant", "", "C1", "ask", "Did not pass its host profile check")]
    [InlineData("ExitMaintenance", "", "Skipped", "", "C1", "done", "Left in Maintenance mode (setting)")]
    [InlineData("ExitMaintenance", "", "Failed", "", "C1", "bad", "Still in Maintenance mode")]
    [InlineData("PostChangeVerification", "", "Checked", "8.0U2 (NOT on target); outstanding: vib-x", "C1", "wait", "Needs attention: not on the target image; vib-x")]
    [InlineData("PostChangeVerification", "", "Checked", "8.0U3; outstanding: None", "C1", "wait", "Waiting its turn")]
    [InlineData("Precheck", "Exclude from run", "", "", "C1", "skip", "Left out by the script")]
    [InlineData("Precheck", "Check the host", "Refused", "", "C1", "bad", "Check the host: Refused")]
    public void PatchingRecordSetsTheTile(string stage, string action, string result, string details, string group, string state, string status)
    {
        var m = Model("fw");
        // The Scope record carries its cluster in Details, which becomes the tile group. The
        // Intersight and UCS Manager stages add a suffix to it.
        Feed(m, Rec("Scope", "", "", "", "C1"), Rec(stage, "h1", result, action, details));
        var t = m.Tiles.Single();
        Assert.Equal((group, state, status), (t.Group, t.State, t.Status));
        // Attention is expected exactly for "Needs attention" and "Left in" statuses.
        Assert.Equal(status.StartsWith("Needs attention") || status.StartsWith("Left in"), t.Attention);
    }

    /// <summary>
    /// Run mode is answered "2", or "1" when live. Batch mode is "1", "2" for a single host, and
    /// "3" when that single host was cancelled. Next action is answered "3" only for one cluster.
    /// The vCenter prompt is filled from VCenters. Image profiles and the rules tool get no answer.
    /// </summary>
    [Theory]
    [InlineData("esxi", "Select upgrade mode [1/2/3]", "", "1")]
    [InlineData("esxi", "Select run mode [1/2/3]", "", "2")]
    [InlineData("esxi", "Select run mode [1/2/3]", "live", "1")]
    [InlineData("esxi", "Select batch mode [1/2/3]", "", "1")]
    [InlineData("esxi", "Select batch mode [1/2/3]", "single", "2")]
    [InlineData("esxi", "Select batch mode [1/2/3]", "single cancelled", "3")]
    [InlineData("esxi", "Select next action [1/3]", "onecluster", "3")]
    [InlineData("esxi", "Select next action [1/3]", "", null)]
    [InlineData("esxi", "Enter vCenter FQDN or IP", "", "vc1.example.test")]
    [InlineData("esxi", "Image profile for C1", "", null)]
    [InlineData("rules", "Select run mode [1/2/3]", "", null)]
    public void OutboxTakesTheFirstRuleThatAnswers(string tool, string prompt, string flags, string? answer)
    {
        var m = Model(tool, new RunChoices
        {
            Live = flags.Contains("live"), StopBeforeHosts = flags.Contains("stop"), SingleHost = flags.Contains("single"),
            CancelledBeforeHosts = flags.Contains("cancelled"), OneCluster = flags.Contains("onecluster"), VCenters = ["vc1.example.test"],
        });
        Feed(m, Ask(prompt));
        // Outbox items must be a value type: an empty outbox gives a default whose Answer is null
        // rather than a throw.
        Assert.Equal(answer, m.Outbox.SingleOrDefault().Answer);
        // NeedsYou is true exactly when no rule answered.
        Assert.Equal(answer == null, m.NeedsYou);
    }

    [Fact]
    public void AMenuAnsweredForThePersonIsDroppedAndAnUnansweredOneIsShown()
    {
        var m = Model("esxi", new RunChoices { Live = true });
        // The menu lines before an answered ask are dropped from the log, and one "SET FOR YOU"
        // line is written in their place.
        Feed(m, W("Select run mode:"), W("  1. LIVE run"), W("  2. Dry run"), Ask("Select run mode [1/2/3]"));
        Assert.False(Logged(m, "Select run mode:"));
        Assert.True(Logged(m, "SET FOR YOU: LIVE run, as you started it."));

        // An unanswered menu stays in the log and becomes the choices. The latest STEP heading
        // becomes the question's Context.
        Feed(m, W("STEP 27 - COMPLETE SCRIPT / NEXT ACTION"), W("  1. Next cluster"), W("  3. Exit"), Ask("Select next action [1/3]"));
        Assert.True(Logged(m, "  3. Exit"));
        var q = m.Question!;
        Assert.Equal(["1 Next cluster", "3 Exit"], q.Choices.Select(c => c.Answer + " " + c.Label));
        Assert.Equal(("STEP 27 - COMPLETE SCRIPT / NEXT ACTION", false), (q.Context, q.FreeText));
        Assert.Equal("Needs you: Select next action", m.Headline);
    }

    [Fact]
    public void AHeldPromptWaitsForReleaseAndKeepsItsSecureFlag()
    {
        var m = Model("esxi", new RunChoices { Live = true });
        // HoldWhile is true for every prompt that does not start with "Select upgrade", so run
        // mode is held and HoldWhy is added to the log.
        m.HoldWhile = p => !p.StartsWith("Select upgrade");
        m.HoldWhy = "the DRS check has not finished";
        Feed(m, Ask("Select run mode [1/2/3]"));
        Assert.Equal(("Select run mode [1/2/3]", 0, false), (m.HeldPrompt, m.Outbox.Count, m.NeedsYou));
        Assert.Contains(m.Log, l => l.Text.StartsWith("PAUSED: the script is at its question \"Select run mode\"") && l.Text.Contains("because the DRS check has not finished"));
        Assert.Equal("", m.Quiet());

        // Choices changed before Release still count: StopBeforeHosts turns the run-mode answer
        // into "3".
        m.Choices.StopBeforeHosts = true;
        m.Release();
        Assert.Equal(("3", (string?)null), (m.Outbox.Dequeue().Answer, m.HeldPrompt));

        // A secure prompt with no rule is still held; Release turns it into a Question that keeps
        // Secure.
        Feed(m, Ask("ESXi root password", secure: true));
        m.Release();
        Assert.True(m.Question!.Secure);
    }

    [Fact]
    public void TheScriptsClusterPickIsAnsweredFromScopeQueue()
    {
        var m = Model("esxi");
        // The answer is the row's i, not its position: the DC2 "B" has i 5.
        var rows = new object[] { new { i = 1, name = "A", dc = "DC1" }, new { i = 2, name = "B", dc = "DC1" }, new { i = 5, name = "B", dc = "DC2", vc = "vc1.example.test", hosts = 4 } };
        m.ScopeQueue.Enqueue("B");
        m.ScopeQueue.Enqueue("Gone");
        m.ScopeDatacenter = "DC2";
        // A pick with mode None is only logged and leaves the queue at two names.
        Feed(m, Ev(new { t = "pick", title = "Shown", mode = "None", rows, at = "10:00:00" }));
        Assert.True(Logged(m, "The script showed a table: Shown (3 rows)."));
        Assert.Equal(2, m.ScopeQueue.Count);

        var pick = Ev(new { t = "pick", title = "Clusters", mode = "Single", rows, at = "10:00:00" });
        Feed(m, pick);
        // ScopeDatacenter picks the DC2 row between the two "B"s, and the name moves to ScopeDone.
        Assert.Equal(("5", "B", "B"), (m.Outbox.Dequeue().Answer, m.Cluster, m.ScopeDone.Single()));
        Feed(m, Ask("Select next action [1/3]"));
        // "1" goes on to the next cluster because "Gone" is still queued.
        Assert.Equal("1", m.Outbox.Dequeue().Answer);

        Feed(m, pick);
        // Once Gone is dropped the queue is empty, so the pick is put to the person with the hosts
        // count as row info.
        Assert.True(Logged(m, "Gone is no longer offered by the script, so it was dropped from the queue."));
        Assert.Equal(("pick", "4 hosts"), (m.Question!.Kind, m.Question.Rows[2].Info));
        // Both "B" rows are excluded because B is done, leaving A.
        Assert.Equal(["A"], m.CanQueue().Select(r => r.Name));
        // Picking two rows answers with the first row's index, makes A the cluster and queues B.
        Assert.Equal("1", m.AnswerPick([m.Question.Rows[0], m.Question.Rows[1]]));
        Assert.Equal(("A", "B"), (m.Cluster, m.ScopeQueue.Single()));
    }

    [Fact]
    public void KeyLinesBecomeKeysAndPromptsTakeTheirChoicesFromTheMenu()
    {
        var m = Model("esxi");
        // Key lines add keys: "Press" sentences and indented "O - ..." lines.
        Feed(m, W("Press C to continue, or E to exit safely."), W("  O - Override the check"));
        Assert.Equal(["C Continue", "E Exit safely", "O Override the check"], m.Keys.Select(k => k.Answer + " " + k.Label));
        var shown = new RunModel(m.Tool, new());
        // ShowKeys followed by Tick keeps all three keys on a second model.
        shown.ShowKeys(m.Keys.ToList());
        shown.Tick();
        Assert.Equal(3, shown.Keys.Count);

        // Numbered menu lines clear the keys and become fixed choices, two-digit numbers included.
        Feed(m, W("  1) Retry"), W("  2) Skip it"), W("  10) Later"), Ask("Choose 1, 2 or 10"));
        Assert.Empty(m.Keys);
        Assert.Equal(["1 Retry", "2 Skip it", "10 Later"], m.Question!.Choices.Select(c => c.Answer + " " + c.Label));
        Assert.False(m.Question.FreeText);

        // A prompt listing letters takes C's label from the menu line; O, X and E get the stock
        // labels expected here.
        Feed(m, Answered, W("  C - Continue anyway"), Ask("Compliance check failed [C/O/X/E to exit]"));
        Assert.Equal(["C Continue anyway", "O Override", "X Stop", "E Exit safely"], m.Question!.Choices.Select(c => c.Answer + " " + c.Label));
        Feed(m, Answered, Ask("Go on with the next host? (y/N)"));
        Assert.Equal(["y Yes", "n No"], m.Question!.Choices.Select(c => c.Answer + " " + c.Label));
        Feed(m, Answered, Ask("Host name, or type EXIT"));
        // "or type EXIT" gives one EXIT choice but still allows free text.
        Assert.Equal(("EXIT", true), (m.Question!.Choices.Single().Answer, m.Question.FreeText));
    }

    [Fact]
    public void VCenterUpgradeLinesAndStagesDriveTheTiles()
    {
        // Tiles exist for each node in Nodes before any event arrives.
        var m = Model("vcu", new RunChoices { Live = true, Nodes = ["vc1.example.test", "vc2.example.test"] });
        var (one, two) = (m.Tiles[0], m.Tiles[1]);
        Feed(m, W("vc1.example.test runs vCenter Server 8.0.2 build 22385739"), W("1. vc1.example.test (VM vc1 on esx1) 8.0.2 -> 8.0.3"));
        Assert.Equal("8.0.2  →  8.0.3", one.Detail);

        // After the '=' rule, the round line sets Cluster with a lower-case "round". A stage with
        // a lower-case node still reaches the tile named in the upper-case round line.
        Feed(m, W(new string('=', 30)), W("7.1 Round 1 of 2: VC1.example.test"), Stage("vc1.example.test", "PoweringOn"),
            Stage("vc1.example.test", "Installing", "", "42"), Stage("vc1.example.test", "Installing", "", "43"), Stage("vc2.example.test", "Snapshotted"));
        Assert.Equal("round 1 of 2: VC1.example.test", m.Cluster);
        Assert.Equal((1, "work", "Installing  43%"), (one.Step, one.State, one.Status));
        // Three vc1 stages arrive, but the repeated Installing stage with a new percent is not
        // logged again, leaving two lines.
        Assert.Equal(2, m.Log.Count(l => l.Text.StartsWith(">> vc1.example.test")));
        Assert.Equal("Waiting its turn · snapshot taken", two.Status);

        Feed(m, Stage("vc1.example.test", "Upgraded", "8.0.3"), Stage("vc1.example.test", "IsoUnmounted"), Stage("vc2.example.test", "Reverted"));
        Assert.Equal((5, "done", "Upgraded · iso unmounted"), (one.Step, one.State, one.Status));
        Assert.Equal(("skip", "Reverted to the first snapshot"), (two.State, two.Status));

        Feed(m, W("RESULT: StoppedSafely (exit code 0)"), End(0));
        // StoppedSafely with one of two nodes upgraded points to a resume.
        Assert.Equal(("Stopped safely", "1 of 2 upgraded. Run again with Resume to carry on."), (m.Headline, m.Sub));
    }

    [Fact]
    public void VCenterDryRunCountsTheFindingsMadeBeforeTheFirstRound()
    {
        var m = Model("vcu", new RunChoices { Nodes = ["vc1.example.test", "vc2.example.test"] });
        // Findings are counted per node named in parentheses. Info lines are not counted, and the
        // warning after the first round is ignored, so vc2 shows one warning.
        Feed(m, W("[Error  ] Not enough disk space (vc1.example.test)"), W("[Warning] Old backup (vc1.example.test, vc2.example.test)"),
            W("[Info   ] Fine (vc2.example.test)"), W(new string('=', 30)), W("7.1 Round 1 of 2: vc1.example.test"),
            W("[Warning] Later (vc2.example.test)"), End(1));
        Assert.Equal(("bad", "A real run would stop: 1 error(s)", "Not enough disk space"), (m.Tiles[0].State, m.Tiles[0].Status, m.Tiles[0].Detail));
        Assert.Equal(("dry", "Ready, 1 warning(s)"), (m.Tiles[1].State, m.Tiles[1].Status));
        Assert.Equal("The dry run says a real run would stop", m.Headline);
    }

    [Theory]
    [InlineData("SAFE EXIT REQUESTED by the operator", 1, "stopped", "Stopped safely", "1 host checked in a dry run. Nothing was changed.")]
    [InlineData("All went wrong", 2, "failed", "The script ended with exit code 2", "1 host checked in a dry run. Nothing was changed.")]
    [InlineData("", 1, "failed", "The script stopped with an error", "Cannot connect")]
    public void EndWordsAndCodeSetThePhase(string said, int code, string phase, string headline, string sub)
    {
        var m = Model("esxi");
        Feed(m, Rec("HostProfileCompliance", "h1", "DryRun"), Rec("RollingProgress", "h1", "Completed"));
        // Without said, a fatal err event supplies the words that become the sub-line.
        Feed(m, said.Length > 0 ? W(said) : Ev(new { t = "err", x = "Cannot connect", fatal = true, at = "10:00:00" }), End(code));
        Assert.Equal((phase, headline, sub), (m.Phase, m.Headline, m.Sub));
        // The end event's message is always the last log line.
        Assert.Equal($"The script has finished (exit code {code}).", m.Log[^1].Text);
    }

    [Fact]
    public void AStoppedClusterClosesItsOpenTilesAndDecidesTheOutcome()
    {
        var m = Model("esxi", new RunChoices { Live = true });
        // h1 was in work, so it fails when the cluster stops; h2, with an empty precheck result,
        // was never reached.
        Feed(m, W("Cluster: C1"), W("Requesting Maintenance mode for 'h1'"), Rec("Precheck", "h2", ""),
            Rec("Stop", "", "Stopped", "Stop", "DRS refused"), End(0));
        Assert.Equal(("bad", "Its cluster stopped here"), (m.Tiles[0].State, m.Tiles[0].Status));
        Assert.Equal(("skip", "Not reached: its cluster stopped"), (m.Tiles[1].State, m.Tiles[1].Status));
        Assert.Equal(("Finished: 1 cluster stopped", "0 hosts back in service. C1 stopped: DRS refused"), (m.Headline, m.Sub));
        Assert.Equal(("stopped", "DRS refused"), m.Outcome());
        // Outcome follows the latest record: UnhandledError fails with its details, and
        // ClusterComplete makes it done.
        Feed(m, Rec("UnhandledError", "", "", "", "Boom"));
        Assert.Equal(("failed", "Boom"), m.Outcome());
        Feed(m, Rec("ClusterComplete", "", "Completed"));
        Assert.Equal(("done", ""), m.Outcome());
        // A model with no events counts as stopped.
        Assert.Equal(("stopped", "It ended before its cluster was finished."), Model("esxi").Outcome());
    }

    [Fact]
    public void AutodeployPreviewLines()
    {
        var m = Model("rules", new RunChoices { Job = "rules", Image = "ESXi-8.0U3" });
        // Preview lines give a Would change tile with the old and new image plus the pattern. NO
        // CHANGE gives a done tile.
        Feed(m, W("WOULD CHANGE r1 ESXi-8.0U2 -> ESXi-8.0U3 [pattern x]"), W("NO CHANGE r2 ESXi-8.0U3"), End(0));
        Assert.Equal(("Rules", "dry", "Would change", "ESXi-8.0U2  →  ESXi-8.0U3  ·  pattern x"), (m.Tiles[0].Group, m.Tiles[0].State, m.Tiles[0].Status, m.Tiles[0].Detail));
        Assert.Equal(("done", "Already on the image"), (m.Tiles[1].State, m.Tiles[1].Status));
        Assert.Equal("Preview: 1 rule would change, 1 already on ESXi-8.0U3. Nothing was changed.", m.Sub);
    }

    [Fact]
    public void AutodeployLiveLinesChangeCheckAndFail()
    {
        var m = Model("rules", new RunChoices { Job = "hosts", Target = "C1", Live = true, Image = "b" });
        // WOULD CHANGE lines create the tiles in the Target group. VERIFIED for unknown h9 adds no
        // tile. The bare FAILED applies to the host being changed, and "Processing stopped." marks
        // untouched tiles as not attempted.
        Feed(m, W("WOULD CHANGE h1 a -> b"), W("WOULD CHANGE h2 a -> b"), W("WOULD CHANGE h3 a -> b"), W("CHANGING h1 a -> b"),
            W("VERIFIED h1 on b"), W("VERIFIED h9 on b"), W("CHANGING h2 a -> b"), W("FAILED: timed out"), W("Processing stopped."), End(0));
        Assert.Equal(["h1 C1 done Changed and checked", "h2 C1 bad Failed", "h3 C1 skip Not attempted (stopped)"],
            m.Tiles.Select(t => $"{t.Name} {t.Group} {t.State} {t.Status}"));
        Assert.Equal(("Finished, 1 host failed", "1 host changed and checked, 0 already on b, 1 failed."), (m.Headline, m.Sub));

        var r = Model("rules", new RunChoices { Live = true });
        // The rule forms carry names in quotes. FAILED names its rule, and VERIFIED reports the
        // order.
        Feed(r, W("CHANGING: 'r1' from 'a' to 'b'."), W("FAILED  r2  no such rule"), W("VERIFIED: 'r1' is active at order 3 with 'b'."));
        Assert.Equal(["r1 done b  ·  active, order 3", "r2 bad no such rule"], r.Tiles.Select(t => $"{t.Name} {t.State} {t.Detail}"));
    }

    [Fact]
    public void ClusterImageAnswersItsVCenterQuestionsAndReadsItsInfoMessages()
    {
        var m = Model("image", new RunChoices { Live = true, VCenters = ["vc1.example.test", "vc2.example.test"] });
        Feed(m, W("--- vCenters ---"), W("  1) One vCenter"), W("  2) Several"), Ask("Choose 1, 2 or 3"),
            W("Enter each vCenter, blank line when done:"), Ask("[1] vCenter"), Ask("[2] vCenter"), Ask("[3] vCenter"));
        // "2" picks several vCenters, each vCenter is then given in turn, and a blank line ends
        // the list.
        Assert.Equal(["2", "vc1.example.test", "vc2.example.test", ""], m.Outbox.Select(o => o.Answer));

        // The cyan vCenter line titles the cluster list that follows it.
        Feed(m, W("vc1.example.test", "Cyan"), W("  1) C1 hosts=4 current=ESXi-8.0U2"), W("  2) C2 hosts=2 current=ESXi-8.0U3"), Ask("Select (e.g. 1,3), blank to skip"));
        Assert.Equal(("list", "Which clusters on vc1.example.test?"), (m.Question!.Kind, m.Question.Title));
        Assert.Equal(["1 C1 4 hosts · now ESXi-8.0U2", "2 C2 2 hosts · now ESXi-8.0U3"], m.Question.Rows.Select(r => $"{r.Index} {r.Name} {r.Info}"));

        // Each info message sets its target's tile. The vCenter's own messages make no tile. A
        // draft removal is work, staged is done, Error is bad and Warn is skip. Plain or numeric x
        // is logged as it stands.
        Feed(m, Answered, Info("Info", "vc1.example.test", "Connected (8.0.3)"), Info("Info", "vc1.example.test", "Upload finished"),
            Info("Info", "C1", "Removing pre-existing draft"), Info("Info", "C2", "Staged ESXi-8.0U3"), Info("Error", "C3", "Validation failed"),
            Info("Warn", "C4", "Not vLCM-image-managed"), Ev(new { t = "info", x = "plain words", at = "10:00:00" }),
            Ev(new { t = "info", x = "42", at = "10:00:00" }), End(0));
        Assert.Equal(["C1 1 work", "C2 4 done", "C3 0 bad", "C4 0 skip"], m.Tiles.Select(t => $"{t.Name} {t.Step} {t.State}"));
        Assert.All(m.Tiles, t => Assert.Equal("vc1.example.test", t.Group));
        Assert.True(Logged(m, "plain words") && Logged(m, "42") && Logged(m, "C3: Validation failed"));
        Assert.Equal("1 cluster given the new desired image.", m.Sub);
    }
}
