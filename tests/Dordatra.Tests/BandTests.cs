using System.Text.Json;
using Dordatra.Engine;
using Dordatra.Model;
using Xunit;

namespace Dordatra.Tests;

/// <summary>
/// The band as the window drives it, with no script: the lanes' runs are a shell that sleeps
/// (so they stay running until killed), or an engine that is not there (so they fail to start).
/// Script events are put on a lane's queue as the script host would send them.
/// </summary>
public class BandTests : IDisposable
{
    static readonly ToolDef Esxi = Tools.All.First(t => t.Id == "esxi");
    readonly string dir = Path.Combine(Path.GetTempPath(), "dordatra-band-" + Guid.NewGuid().ToString("N")[..8]);
    readonly List<Band> bands = new();
    readonly List<(ScriptRun Run, Lane? Lane, string Message, string User)> signIns = new();
    RunModel combined = null!;

    public BandTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        foreach (var b in bands) b.KillEverything();
    }

    /// <summary>A band as StartRun makes it; sleeping lanes unless <paramref name="fails"/>.</summary>
    Band Make(int atOnce, bool fails, params WorkUnit[] units)
    {
        var engine = fails ? Path.Combine(dir, "missing-engine") : Shell("engine.sh", "exec sleep 60");
        var choices = new RunChoices { VCenters = ["vc1.example.test"], AtOnce = atOnce };
        combined = new RunModel(Esxi, choices);
        var settings = new Settings { DrsCheck = false, HostReconnect = false, HostImageCheck = false };
        var band = new Band(Esxi, Path.Combine(dir, "Patch.ps1"), engine, settings, null, "", "", combined, choices,
            new Dictionary<string, string>(), units.Length > 0 ? units.ToList() : null,
            (run, lane, message, user) => signIns.Add((run, lane, message, user)), () => null);
        bands.Add(band);
        return band;
    }

    /// <summary>A shell script in the temp folder that stands in for the engine.</summary>
    string Shell(string name, string body)
    {
        var engine = Path.Combine(dir, name);
        File.WriteAllText(engine, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(engine, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return engine;
    }

    static WorkUnit Unit(string cluster, int hosts = 0) => new("vc1.example.test", "DC1", cluster, new List<string>(), hosts);

    static void Send(Lane lane, string json)
    {
        using var doc = JsonDocument.Parse(json);
        lane.Run.Events.Enqueue(new EngineEvent(doc.RootElement.Clone()));
    }

    static void Until(Band band, Func<bool> done)
    {
        var until = DateTime.Now.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.Now < until, "The band did not get there in time.");
            Thread.Sleep(50);
            band.Tick();
        }
    }

    [Fact]
    public void ThreeUnitsTwoAtOnceStartTwoAndTheThirdWhenOneEnds()
    {
        var band = Make(2, false, Unit("A"), Unit("B"), Unit("C", 5));
        band.Tick();

        Assert.True(band.PickDone);
        Assert.Equal(["A", "B", "C"], band.Picked);
        Assert.Equal(["A", "B"], band.Active.Select(l => l.Label));
        Assert.Equal(["C"], band.Queue);
        Assert.Equal(5, band.HostCounts("C").Item2);
        Assert.Equal("up to 2 clusters at the same time", band.AtOnceWords);
        Assert.False(band.Final);

        band.Lanes[0].Kill();
        Until(band, () => band.Queue.Count == 0);

        // A killed script ends with an error.
        Assert.Equal("failed", band.Lanes[0].State);
        Assert.Equal(["B", "C"], band.Active.Select(l => l.Label));
        Assert.Equal([1, 2, 3], band.Lanes.Select(l => l.No));
        Assert.Contains(combined.Log, l => l.Text.StartsWith("A: ended with an error"));
    }

    [Fact]
    public void TheScriptsOwnPickGivesTheFirstClusterToTheLaneAndQueuesTheRest()
    {
        var band = Make(1, false);
        var lane = Assert.Single(band.Lanes);
        Assert.False(band.PickDone);
        Assert.Equal("vCenter", lane.Label);

        Send(lane, """
            {"t":"pick","title":"Clusters","rows":[
              {"i":4,"name":"A","dc":"DC1","vc":"vc2.example.test","hosts":3},
              {"i":5,"name":"B","dc":"DC1","vc":"vc2.example.test","hosts":6},
              {"i":6,"name":"C","dc":"DC2","vc":"vc2.example.test"}]}
            """);
        band.Tick();
        var q = combined.Question!;
        Assert.Equal("pick", q.Kind);
        Assert.Equal("vCenter", q.Owner);
        Assert.Same(lane, band.Owner(q));

        var answer = band.AnswerPick(lane, q.Rows);
        band.Tick();

        Assert.Equal("4", answer);
        Assert.True(band.PickDone);
        Assert.Equal(["A", "B", "C"], band.Picked);
        Assert.Equal("A", lane.Label);
        Assert.Equal(("vc2.example.test", "DC1", "A"), (lane.Unit!.VCenter, lane.Unit.Datacenter, lane.RealCluster));
        Assert.Equal(["B", "C"], band.Queue);
        Assert.Equal(6, band.HostCounts("B").Item2);
        Assert.Single(band.Lanes);
    }

    [Fact]
    public void AddUnitsSkipsAClusterAlreadyInTheBand()
    {
        var band = Make(1, false, Unit("A"), Unit("B"));
        Assert.True(band.CanAdd);

        var added = band.AddUnits([Unit("a"), Unit("B"), Unit("C"), new WorkUnit("vc9.example.test", "", "A", new List<string>(), 0)]);

        Assert.Equal(["C", "A"], added);
        Assert.Equal(["B", "C", "A"], band.Queue);
        Assert.Equal(["A", "B", "C", "A"], band.Picked);
        Assert.Contains(combined.Log, l => l.Text.StartsWith("You added C, A to this run"));

        band.KillEverything();
        Assert.False(band.CanAdd);
    }

    [Fact]
    public void TakeOutAndTheRerunRefusals()
    {
        var band = Make(1, false, Unit("A"), Unit("B"), Unit("C"));
        var a = band.Lanes[0];

        Assert.False(band.TakeOut("A", out _));
        Assert.True(band.TakeOut("B", out var what));
        Assert.Equal("B was taken out of the queue: it is not patched in this run.", what);
        Assert.Equal(["C"], band.Queue);
        Assert.Equal(["A", "C"], band.Picked);

        // Still running: not yet.
        Assert.False(band.Rerun(a, Unit("A")));
        a.Kill();
        Until(band, () => a.Final && band.Queue.Count == 0);
        var c = band.Lanes[1];

        // DRS left to put back by hand.
        a.DrsLeft = "Set DRS back by hand.";
        Assert.False(band.CanRerun(a));
        a.DrsLeft = "";
        Assert.True(band.CanRerun(a));
        Assert.True(band.Rerun(a, Unit("A")));
        Assert.True(a.Replaced);
        Assert.Equal(["A"], band.Queue);
        // Already replaced, and already waiting again.
        Assert.False(band.Rerun(a, Unit("A")));

        c.Kill();
        Until(band, () => band.Lanes.Count == 3);
        var again = band.Lanes[2];
        Assert.Equal(("A", 3), (again.Label, again.No));
        again.Kill();
        Until(band, () => again.Final);
        band.KillEverything();
        // Told to exit: nothing is run again.
        Assert.False(band.CanRerun(again));
        Assert.Equal(["C:failed", "A:failed"], band.Lanes.Where(l => !l.Replaced).Select(l => l.Label + ":" + l.State));
    }

    [Fact]
    public void ALaneQuestionReachesTheCardWithItsOwnerAndGoesWhenAnswered()
    {
        var band = Make(2, false, Unit("A"), Unit("B"));
        var (a, b) = (band.Lanes[0], band.Lanes[1]);

        Send(b, """{"t":"ask","p":"Carry on with B? (y/N)"}""");
        band.Tick();
        Send(a, """{"t":"ask","p":"Carry on with A? (y/N)"}""");
        band.Tick();

        var first = combined.Question!;
        Assert.Equal(("B", 2, "Carry on with B? (y/N)"), (first.Owner, first.LaneNo, first.Prompt));
        Assert.Same(b, band.Owner(first));
        Assert.Equal(["y", "n"], first.Choices.Select(c => c.Answer));
        Assert.Equal(["B", "A"], band.Lanes.Where(l => l.QuestionShownFor()).OrderBy(l => l.QuestionSince).Select(l => l.Label));
        Assert.Contains(combined.Log, l => l.Text == "A: ? Carry on with A? (y/N)");
        Assert.StartsWith("Needs you: B", combined.Headline);

        Send(b, """{"t":"answered"}""");
        band.Tick();
        var next = combined.Question!;
        Assert.Equal(("A", 0), (next.Owner, next.AlsoWaiting));
        Assert.Same(a, band.Owner(next));
        Assert.Null(band.Owner(first));

        Send(a, """{"t":"answered"}""");
        band.Tick();
        Assert.Null(combined.Question);
        Assert.False(a.QuestionShownFor());
    }

    [Fact]
    public void ASignInGoesToTheWindowWithItsLaneAndACancelledFirstRootStopsTheLane()
    {
        var band = Make(1, false, Unit("A"));
        var a = band.Lanes[0];
        const string root = "ESXi root password for 'A'";

        Send(a, $$"""{"t":"signin","m":"{{root}}","user":"root"}""");
        band.Tick();

        Assert.Equal((a.Run, a, root, "root"), Assert.Single(signIns));
        Assert.StartsWith("A: Sign-in needed: " + root, combined.Notice);

        band.SignInCancelled(a, root, false);
        band.Tick();

        Assert.True(a.Cancelled);
        Assert.Equal("stopped", a.State);
        Assert.Contains(a.Model.Log, l => l.Text.Contains("no host was touched"));
        Assert.Equal("", combined.Notice);
        Until(band, () => a.Run.Finished);
        band.Tick();
        // The killed script's outcome does not replace why the lane stopped.
        Assert.Equal("stopped", a.State);
        Assert.True(band.Final);
        Assert.Equal("stopped", combined.Phase);
    }

    [Fact]
    public void LanesThatCannotStartFailAndTheBandIsOverUnlessKeptOpen()
    {
        var band = Make(1, true, Unit("A"), Unit("B"));
        band.Tick();

        Assert.Equal(["A:failed", "B:failed"], band.Lanes.Select(l => l.Label + ":" + l.State));
        Assert.StartsWith("its script could not be started", band.Lanes[0].Why);
        // Its pipes were let go: a reply returns at once rather than waiting for a host to connect.
        var reply = System.Diagnostics.Stopwatch.StartNew();
        band.Lanes[0].Run.Reply("{}");
        Assert.True(reply.Elapsed < TimeSpan.FromSeconds(2));
        Assert.Empty(band.Queue);
        Assert.True(band.Final);
        Assert.Equal("failed", combined.Phase);
        Assert.Equal("2 failed.", band.Tally());

        band.KeepOpen = true;
        Assert.False(band.Final);
    }

    [Fact]
    public void AnExitAskedDuringTheHostAssociationRestartsNoHost()
    {
        var choices = new RunChoices { VCenters = ["vc1.example.test"], Associate = true, Restart = true, Image = "ESXi-8.0U3b" };
        var band = new Band(Esxi, Path.Combine(dir, "Patch.ps1"), Shell("done.sh", "exit 0"), new Settings { DrsCheck = false, HostReconnect = false }, null, "", "",
            new RunModel(Esxi, choices), choices, new Dictionary<string, string>(), [Unit("A")], (_, _, _, _) => { }, () => null);
        var a = band.Lanes[0];
        a.ExitAsked = true;
        Until(band, () => a.Final);

        // Step 1 went through; the restart script is never started.
        Assert.Equal(("done", "stopped", 0), (a.Assoc, a.State, a.Run.ProcessId));
    }

    [Fact]
    public void TheImageCheckOfAUnitThatNamesHostsJudgesOnlyThose()
    {
        var choices = new RunChoices { VCenters = ["vc1.example.test"], Live = true, Restart = true };
        // h1 is on the rule's image; h2 to h5 are not, and only h1 and h2 are in the run.
        var rows = Enumerable.Range(1, 5).Select(i => new LookupRow("h" + i, "", "vc1.example.test", "DC1", "A", "Connected",
            i == 1 ? "ESXi-8.0U3b" : "ESXi-8.0U2", "ESXi-8.0U3b")).ToList();
        var band = new Band(Esxi, Path.Combine(dir, "Patch.ps1"), Shell("done.sh", "exit 0"), new Settings { DrsCheck = false, HostReconnect = false }, null, "", "",
            new RunModel(Esxi, choices), choices, new Dictionary<string, string>(), [new WorkUnit("vc1.example.test", "DC1", "A", ["h1", "h2"], 5)], (_, _, _, _) => { }, () => null)
        {
            ReadCluster = _ => Task.FromResult(new LookupResult(true, rows, [], "", false)),
        };
        var a = band.Lanes[0];
        foreach (var r in rows) a.Model.Tiles.Add(new TileVm(r.Name, "A"));
        Until(band, () => a.Check == "done");

        Assert.Equal("1 of 2 hosts is not on the target image ESXi-8.0U3b: h2.", a.CheckWords);
        Assert.Equal(["h2"], a.Model.Tiles.Where(t => t.Attention).Select(t => t.Name));
    }

    [Fact]
    public void HostCountsAndTally()
    {
        var band = Make(2, false, Unit("A"), Unit("B"), new WorkUnit("vc1.example.test", "DC1", "C", ["c1", "c2"], 9) { Expect = ["c1"] });
        var tiles = band.Lanes[0].Model.Tiles;
        tiles.Add(new TileVm("a1", "A") { State = "done" });
        tiles.Add(new TileVm("a2", "A") { State = "done", Out = true });
        tiles.Add(new TileVm("a3", "A") { State = "work", Out = true });
        tiles.Add(new TileVm("a4", "A") { State = "skip", Out = true });
        tiles.Add(new TileVm("a5", "A") { State = "dry", Step = 5 });
        tiles.Add(new TileVm("a6", "A") { State = "dry", Step = 4 });
        band.Tick();

        // Back in service (a dry host at its last step counts), hosts without the skipped one, out of service.
        Assert.Equal((2, 5, 2), band.HostCounts("a"));
        // A waiting cluster: the hosts its unit expects.
        Assert.Equal((0, 1, 0), band.HostCounts("C"));
        Assert.Equal((0, 0, 0), band.HostCounts("D"));
        Assert.Equal(6, combined.Tiles.Count);

        band.Lanes[1].State = "done";
        Assert.Equal("1 running, 1 waiting, 1 " + GroupCount.DoneWords + ".", band.Tally());
    }
}
