using Dordatra.Engine;
using Xunit;

namespace Dordatra.Tests;

/// <summary>DrsText's wording and the DrsLedger note on disk.</summary>
public class DrsEngineTests
{
    static readonly DrsRule Together = new(1, "Keep app together", "keep together"), OnHost = new(2, "App on host 12", "VMs to hosts");
    static readonly DrsVm Db = new("vm-1", "db1", "manual", "t1"), Web = new("vm-2", "web1", "disabled", "t2");

    [Theory]
    [InlineData("manual", 0, 0, 0, "DRS on 'C1' was Manual: set to Fully automated for all hosts. It is set back to Manual at the end.")]
    [InlineData("fullyAutomated", 1, 0, 2, "1 DRS rule on 'C1' was switched off for all hosts, so its hosts can be emptied: 'Keep app together' (keep together). It is switched back on at the end. 2 DRS rules that were already off are left off.")]
    [InlineData("manual", 2, 0, 0, "DRS on 'C1' was Manual: set to Fully automated for all hosts. 2 DRS rules on 'C1' were switched off for all hosts, so its hosts can be emptied: 'Keep app together' (keep together), 'App on host 12' (VMs to hosts). Both are put back at the end: DRS to Manual, the rules switched on again.")]
    [InlineData("fullyAutomated", 0, 1, 0, "1 VM override on 'C1' was set to Fully automated for all hosts, so that VM can be moved off a host: 'db1' (was Manual). It is put back as it was at the end.")]
    [InlineData("partiallyAutomated", 1, 2, 1, "DRS on 'C1' was Partially automated: set to Fully automated for all hosts. 1 DRS rule on 'C1' was switched off for all hosts, so its hosts can be emptied: 'Keep app together' (keep together). 2 VM overrides on 'C1' were set to Fully automated for all hosts, so those VMs can be moved off a host: 'db1' (was Manual), 'web1' (was Disabled). All of it is put back at the end: DRS to Partially automated, the rule switched on again, each VM override as it was. 1 DRS rule that was already off is left off.")]
    public void ChangedNamesWhatWasChangedAndHowItGoesBack(string was, int rules, int vms, int alreadyOff, string words)
    {
        Assert.Equal(words, DrsText.Changed("C1", was, new[] { Together, OnHost }.Take(rules).ToList(), "all hosts", "at the end", alreadyOff, new[] { Db, Web }.Take(vms).ToList()));
    }

    [Fact]
    public void PlanAndActionLinesFollowWhatThereIsToChange()
    {
        var manual = new DrsResult(true, true, "manual", false, "", "") { Rules = [Together], Vms = [Db] };
        Assert.Equal("DRS on 'C1' is Manual. A live run sets it to Fully automated, and back to Manual when the cluster ends. 1 DRS rule on 'C1' is switched on: 'Keep app together' (keep together). A live run switches it off so hosts can be emptied, and back on when the cluster ends. 1 VM override on 'C1' stops a VM being moved off a host by DRS: 'db1' (Manual). A live run sets it to Fully automated, and back as it was when the cluster ends. Dry run: not changed.", DrsText.Dry("C1", manual));
        var full = new DrsResult(true, true, "FullyAutomated", false, "", "");
        Assert.Equal(("", "DRS on 'C1' is on and Fully automated; no DRS rule is switched on and no VM override is in the way."), (DrsText.Dry("C1", full), DrsText.Fine("C1", full)));
        Assert.Equal("DRS on 'C1', for all hosts: setting it to Fully automated; switching off 2 DRS rules; setting 1 VM override to Fully automated.", DrsText.Setting("C1", "manual", [Together, OnHost], "all hosts", [Db]));
        Assert.Equal("DRS: setting 'C1' to Fully automated and switching off 1 DRS rule for all hosts.", DrsText.Setting("C1", "manual", [Together], "all hosts"));
        Assert.Equal("DRS: switching off 1 DRS rule on 'C1' for all hosts.", DrsText.Setting("C1", "fullyAutomated", [Together], "all hosts"));
        Assert.Equal("DRS on 'C1': putting back 1 DRS rule switched on again; 1 VM override as it was.", DrsText.Restoring("C1", "fullyAutomated", [Together], [Db]));
        Assert.Equal("DRS: setting 'C1' back to Manual and switching 1 DRS rule back on.", DrsText.Restoring("C1", "manual", [Together]));
    }

    [Fact]
    public void RestoredSaysWhatCameBackAndGoneWhatCouldNot()
    {
        Assert.Equal("DRS on 'C1' is set back to Manual, and 1 DRS rule is switched back on: 'Keep app together' (keep together). On 'C1', 1 VM override is put back as it was: 'db1' (was Manual). 1 DRS rule could not be switched back on because it is no longer in 'C1' (removed while the run was going): 'App on host 12' (VMs to hosts).",
            DrsText.Restored("C1", "manual", [Together, OnHost], [2], [Db]));
        Assert.Equal("On 'C1', 1 DRS rule is switched back on: 'Keep app together' (keep together).", DrsText.Restored("C1", "fullyAutomated", [Together], []));
        Assert.Equal("DRS on 'C1' is set back to Manual. 1 VM override could not be put back because the VM is no longer in 'C1': 'db1' (was Manual).",
            DrsText.Restored("C1", "manual", [], [], [Db], ["vm-1"]));
        Assert.Equal("", DrsText.Restored("C1", "fullyAutomated", [], []));
    }

    [Fact]
    public void LeftAndNarrowWordWhatMayStillBeChanged()
    {
        Assert.Equal("DRS on 'C1' is still Fully automated; it was Manual. Set it back in vCenter. 1 DRS rule on 'C1' is still switched off: 'Keep app together' (keep together). Switch it back on in vCenter. Reason given: Timed out.",
            DrsText.Left("C1", "manual", [Together], " Timed out. ", sure: true));
        Assert.Equal("2 VM overrides on 'C1' may still be set to Fully automated: 'db1' (was Manual), 'web1' (was Disabled). Check them in vCenter (the cluster's Configure tab, VM Overrides) and set them back.",
            DrsText.Left("C1", "fullyAutomated", [], "", vms: [Db, Web]));
        Assert.Equal("Reason given: gone.", DrsText.Left("C1", "fullyAutomated", [], "gone."));

        var failed = DrsResult.Fail("x") with { StillLeft = (false, [2], ["vm-2"]) };
        var (was, rules, vms, byHand) = DrsText.Narrow("manual", [Together, OnHost], [Db, Web], failed);
        Assert.Equal(("fullyAutomated", OnHost, Web, true), (was, rules.Single(), vms.Single(), byHand));
        Assert.False(DrsText.Narrow("manual", [Together], [], DrsResult.Fail("x")).ByHand);
    }

    [Theory]
    [InlineData(false, false, true, "put VM overrides back by hand", "fullyAutomated", "Putting VM overrides back")]
    [InlineData(true, false, true, "put DRS settings back by hand", "manual", "Putting DRS settings back")]
    [InlineData(true, true, false, "put DRS and its rules back by hand", "manual", "Setting DRS back to Manual and its rules back on")]
    [InlineData(false, true, false, "switch DRS rules back on by hand", "fullyAutomated", "Switching DRS rules back on")]
    [InlineData(true, false, false, "set DRS back by hand", "manual", "Setting DRS back to Manual")]
    public void ByHandAndRowRestoringNameThePartsLeft(bool level, bool rules, bool vms, string byHand, string was, string row)
    {
        Assert.Equal(byHand, DrsText.ByHand(level, rules, vms));
        Assert.Equal(row, DrsText.RowRestoring(was, rules ? [Together] : [], vms ? [Db] : null));
    }

    [Fact]
    public void NoteUnreadableSaysWhereTheNoteWasKept()
    {
        Assert.EndsWith("The unreadable note was kept as '/x/a.json'.", DrsText.NoteUnreadable("/x/a.json"));
        Assert.EndsWith("this run's note was not written.", DrsText.NoteUnreadable(""));
    }
}

[CollectionDefinition(nameof(DrsLedger), DisableParallelization = true)]
public class DrsLedgerCollection;

/// <summary>DrsLedger with its folder in a temp folder (LocalApplicationData is XDG_DATA_HOME on Linux, when that folder exists).</summary>
[Collection(nameof(DrsLedger))]
public class DrsLedgerEngineTests
{
    [Fact]
    public void LedgerAddsPutsBackForgetsAndSetsAnUnreadableFileAside()
    {
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "h1-ledger-" + Guid.NewGuid())).FullName;
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var run = DrsLedger.RunId;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        DrsLedger.RunId = "run-1";
        try
        {
            Assert.StartsWith(home, DrsLedger.FilePath);
            Assert.True(DrsLedger.Add("vc1", "C1", "manual", [new DrsRule(1, "Keep", "keep together")], [new DrsVm("vm-1", "db1", "manual", "t")]));
            Assert.True(DrsLedger.Add("vc1", "C2", "fullyAutomated"));
            var c1 = DrsLedger.Read()[0];
            Assert.Equal(("Keep (keep together)", "db1 (Manual)", "run-1"), (c1.Rules!.Single(), c1.Vms!.Single(), c1.Run));
            Assert.True(DrsLedger.Add("VC1", "c1", "partiallyAutomated"));
            DrsLedger.MarkPutBack("vc1", "C2");
            Assert.Equal(["C2 True", "c1 False"], DrsLedger.Read().Select(e => e.Cluster + " " + e.PutBack));

            DrsLedger.RunId = "run-2";
            DrsLedger.Remove("vc1", "C2");
            DrsLedger.RunId = "run-1";
            Assert.Equal(2, DrsLedger.Read().Count);
            DrsLedger.Remove("vc1", "C2");
            var shown = DrsLedger.Read().Single();
            DrsLedger.Forget([shown with { At = "earlier" }]);
            Assert.Single(DrsLedger.Read());
            DrsLedger.Forget([shown]);
            Assert.False(File.Exists(DrsLedger.FilePath));

            File.WriteAllText(DrsLedger.FilePath, "[{ half written");
            Assert.Empty(DrsLedger.Read());
            var aside = DrsLedger.TakeMovedAside()!;
            Assert.Equal(("[{ half written", false), (File.ReadAllText(aside), File.Exists(DrsLedger.FilePath)));
            Assert.Equal([aside], DrsLedger.UnreadableNotes());
            DrsLedger.MarkSeen(aside);
            Assert.Empty(DrsLedger.UnreadableNotes());
            Assert.True(File.Exists(DrsLedger.SeenName(aside)));

            // A folder so deep that the aside name is longer than a Linux path may be: the unreadable note can be
            // neither renamed nor copied aside, so Add leaves it as it is.
            var deep = home;
            while (deep.Length < 3800) deep += "/" + new string('d', 200);
            deep += "/" + new string('d', 4051 - deep.Length - 1);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(deep).FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(DrsLedger.FilePath)!);
            File.WriteAllText(DrsLedger.FilePath, "[{ half written");
            Assert.False(DrsLedger.Add("vc1", "C1", "manual"));
            Assert.Equal(("", "[{ half written"), (DrsLedger.TakeMovedAside(), File.ReadAllText(DrsLedger.FilePath)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            DrsLedger.RunId = run;
            if (Directory.Exists(home)) Directory.Delete(home, true);
        }
    }
}
