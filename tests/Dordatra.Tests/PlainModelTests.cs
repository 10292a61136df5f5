/*
 * Tests the helpers that work without a running script: prompt reading in Asks, the capacity rule
 * and cluster verdicts in Capacity, image matching in ImageCheck, the cluster list in AddClusters,
 * and script paths per tool in Settings. Each test builds its input inline, calls one helper or a
 * fresh Settings, and compares the whole result in one tuple or sequence assert. A change to any
 * single field therefore fails the test. Tests that touch disk use uniquely named temp paths and
 * delete them in finally blocks. Hosts turns short strings into the LookupRow lists that the
 * capacity tests share.
 */
using Dordatra.Engine;
using Dordatra.Model;
using Xunit;

namespace Dordatra.Tests;

/// <summary>Asks, Capacity, ImageCheck, AddClusters and Settings.</summary>
public class PlainModelTests
{
    /// <summary>
    /// The rows check several prompt forms. A trailing "or E to exit" key is labelled "Exit
    /// safely", and a bracketed part adds no key. A prompt that is nothing but keys gets
    /// Asks.OnlyKeys as its plain text. "(y/n)" yields no keys from Asks.Keys. "or type EXIT"
    /// leaves a plain sentence ending in a period.
    /// </summary>
    [Theory]
    [InlineData("Host down. C to continue, R to retry or E to exit", "Host down.", "C=Continue;R=Retry;E=Exit safely")]
    [InlineData("Host down. C to continue or R to retry [or E to exit]", "Host down.", "C=Continue;R=Retry")]
    [InlineData("C to continue, S for skip", Asks.OnlyKeys, "C=Continue;S=Skip")]
    [InlineData("Go ahead (y/n)", "Go ahead", "")]
    [InlineData("Enter a cluster name, or type EXIT", "Enter a cluster name.", "")]
    public void AsksReadsAPromptsKeysAndPlainWords(string prompt, string plain, string keys)
    {
        Assert.Equal(plain, Asks.Plain(prompt));
        Assert.Equal(keys, string.Join(";", Asks.Keys(prompt).Select(k => k.Key + "=" + k.Value)));
        // Only the last row contains upper-case "EXIT", so TypeExit is expected true there alone.
        Assert.Equal(prompt.Contains("EXIT"), Asks.TypeExit(prompt));
    }

    /// <summary>
    /// In the first row the commented line is skipped and the first live buffer, 0.9, wins over the
    /// later 0.5. Leading spaces and a bare "=" are accepted, and memory stays at 10. The second
    /// row expects 0.85, 10, 10, so neither 0.7 nor 100 is kept. The null row writes no file and
    /// also expects those values.
    /// </summary>
    [Theory]
    [InlineData("# $ResourceSafetyBuffer = 0.5\n$ResourceSafetyBuffer = 0.9\n  $MinimumCpuHeadroomPercentAfterBatch=20\n$ResourceSafetyBuffer = 0.5", 0.9, 20, 10)]
    [InlineData("$ResourceSafetyBuffer = 0.7\n$MinimumMemoryHeadroomPercentAfterBatch = 100", 0.85, 10, 10)]
    [InlineData(null, 0.85, 10, 10)]
    public void CapacityRuleIsReadFromTheScriptsText(string? text, double buffer, double cpu, double mem)
    {
        // The GUID keeps runs apart; for the null row nothing is written, and File.Delete on a
        // missing path does not throw.
        var path = Path.Combine(Path.GetTempPath(), "h1-capacity-" + Guid.NewGuid() + ".ps1");
        if (text != null) File.WriteAllText(path, text);
        try { Assert.Equal(new Capacity.Rule(buffer, cpu, mem), Capacity.FromScript(path)); }
        finally { File.Delete(path); }
    }

    /// <summary>Hosts as "state cpuTotal cpuUsed memTotal memUsed", named h0, h1, … in cluster C1 on vc1.</summary>
    static List<LookupRow> Hosts(params string[] hosts) => hosts.Select((h, i) =>
    {
        // Each string needs all five space-separated fields, or indexing f throws; the host name
        // comes from the position, h0, h1 and so on.
        var f = h.Split(' ');
        return new LookupRow("h" + i, "", "vc1", "DC1", "C1", f[0], CpuTotal: double.Parse(f[1]), CpuUsed: double.Parse(f[2]), MemTotal: double.Parse(f[3]), MemUsed: double.Parse(f[4]));
    }).ToList();

    /// <summary>
    /// The messages fit a limit of the buffer times the room left after headroom: 0.85 × 90 = 76.5,
    /// shown as 76%. A lone Disconnected host, or a second host with 0 CPU total, gives no verdict.
    /// In the fifth row the 200-CPU host is taken out and its load joins the others. CPU is then
    /// 60+60+40 = 160 of 200, or 80%, and memory is 50+50+0 = 100 of 200, or 50%.
    /// </summary>
    [Theory]
    [InlineData(false, "", "Disconnected 100 10 100 10")]
    [InlineData(false, "", "Connected 100 10 100 10", "Connected 0 0 100 10")]
    [InlineData(true, "only one of its hosts is in service, so that host's VMs have nowhere to go", "Connected 100 10 100 10", "Maintenance 100 0 100 0")]
    [InlineData(true, "", "Connected 100 50 100 50", "Connected 100 50 100 50", "Connected 100 50 100 50")]
    [InlineData(true, "with its largest host out, the other 2 hosts in service would be at 50% of their memory and 80% of their CPU, and the script's capacity rule allows 76%",
        "Connected 100 60 100 50", "Connected 100 60 100 50", "Connected 200 40 100 0")]
    [InlineData(true, "with its largest host out, the one other host in service would be at 90% of its memory and 10% of its CPU, and the script's capacity rule allows 76%",
        "Connected 100 10 100 90", "Connected 100 0 100 0")]
    public void CapacityJudgesAClusterWithItsLargestHostOut(bool judged, string means, params string[] hosts)
    {
        // judged false means no verdict; judged true with empty words means the cluster passes.
        Assert.Equal((judged, means), Capacity.Short(Hosts(hosts), Capacity.Rule.Shipped));
    }

    [Fact]
    public void CapacityFindingsMatchEachUnitToItsRows()
    {
        var rows = Hosts("Connected 100 10 100 90", "Connected 100 0 100 0");
        WorkUnit Unit(string vc, string cluster) => new(vc, "", cluster, [], 0);
        // All rows are C1 on vc1. The unit with a blank vCenter and "c1" is still judged, so a
        // blank vCenter and differences in letter case do not stop a match. The vc2 and C2 units
        // have no rows and come back as not judged.
        var found = Capacity.Findings(rows, [Unit("vc1", "C1"), Unit("", "c1"), Unit("vc2", "C1"), Unit("vc1", "C2")], new Capacity.Rule(0.85, 10, 0));
        Assert.Equal(2, found.Short.Count);
        // With memory headroom 0 the memory limit is the buffer alone, 85%, which the 90% host
        // exceeds; CPU keeps 76%.
        Assert.EndsWith("and the script's capacity rule allows 85% of memory and 76% of CPU.", found.Short[0]);
        Assert.Equal(["C1", "C2"], found.NotJudged);
        Assert.Equal(0, found.Fine);
    }

    [Theory]
    [InlineData("(Updated) ESXi-8.0U3-24280767", "", "ESXi-8.0U3-24280767", "image")]
    [InlineData("ESXi-8.0U2-22380479", "VMware ESXi 8.0.3 build 24280767", "ESXi-8.0U3-24280767", "build")]
    [InlineData("ESXi-8.0U2-22380479", "VMware ESXi 8.0.2 build 22380479", "ESXi-8.0U3-24280767", "")]
    public void ImageCheckPassesAHostByImageNameOrByBuild(string image, string detail, string target, string by)
    {
        // The first row passes by image name despite the "(Updated) " prefix. The second passes
        // because the build in the detail equals the target's trailing number. The third matches
        // neither and returns "".
        Assert.Equal(by, ImageCheck.OnTargetBy(image, detail, target));
    }

    [Fact]
    public void ImageCheckJudgesAClustersHostsAgainstTheRuleOrThePickedImage()
    {
        // The nameless first row only carries the cluster's rule image. h2 has no vCenter and a
        // build in its detail. h3 is on vc2, so it is left out of the result.
        var rows = new List<LookupRow>
        {
            new("", "", "vc1", "DC1", "C1", RuleImage: "ESXi-rule"),
            new("h1", "", "vc1", "DC1", "C1", "Connected", "ESXi-rule"),
            new("h2", "Build 24280767", "", "", "C1", "Connected"),
            new("h3", "", "vc2", "DC1", "C1", "Connected", "ESXi-rule"),
        };
        // With false, the rule image replaces the picked target, and h2 is reported by its build
        // and off target.
        var (target, rule, hosts) = ImageCheck.Judge(rows, new WorkUnit("vc1", "DC1", "C1", [], 0), false, "ESXi-8.0U3-24280767");
        Assert.Equal(("ESXi-rule", "ESXi-rule"), (target, rule));
        Assert.Equal([new HostImage("h1", "ESXi-rule", true, true), new HostImage("h2", "ESXi build 24280767", false, false)], hosts);
        // With true, the picked image is the target instead: h1's rule image no longer matches,
        // while h2 passes by build.
        Assert.Equal([false, true], ImageCheck.Judge(rows, new WorkUnit("vc1", "DC1", "C1", [], 0), true, "ESXi-8.0U3-24280767").Hosts.Select(h => h.OnTarget));
    }

    [Theory]
    [InlineData("Needs attention: not on the target image; vib-x", false, "", true, "Needs attention: vib-x", false)]
    [InlineData("Needs attention: not on the target image", true, "", true, "Left in Maintenance mode (setting)", true)]
    [InlineData("Needs attention: not on the target image", false, "Swap file", true, "Back in service", true)]
    [InlineData("Needs attention: vib-x", false, "", false, "Needs attention: vib-x", false)]
    public void ImageCheckClearsTheOffTargetWordsFromATile(string status, bool isOut, string note, bool changed, string after, bool attention)
    {
        // ClearOffTarget strips "not on the target image" and returns false when those words are
        // absent. Any words left keep the "Needs attention" status. With nothing left, Out gives
        // the Maintenance-mode status; otherwise the tile is back in service, and a note keeps
        // Attention set.
        var t = new TileVm("h1", "C1") { Status = status, Out = isOut, Note = note };
        Assert.Equal(changed, ImageCheck.ClearOffTarget(t));
        Assert.Equal((after, attention), (t.Status, t.Attention));
    }

    [Fact]
    public void AddClustersListsTheClustersWithHostsStillToPatch()
    {
        LookupRow H(string vc, string cluster, string name, string image, string state = "Connected", string rule = "") => new(name, "", vc, "DC1", cluster, state, image, rule);
        var rows = new List<LookupRow>
        {
            H("vc1", "Running", "r1", "old"),
            H("vc1", "Empty", "", ""),
            H("vc1", "Settled", "s1", "new"),
            H("vc1", "Part", "p1", "new"), H("vc1", "Part", "p2", "old"), H("vc1", "Part", "p3", "old", "NotResponding"),
            H("vc1", "prod", "a1", "old"), H("vc2", "prod", "b1", "new", rule: "ruled"),
            H("vc1", "", "loose", "old"),
        };
        // The predicate marks "Running" as already in this run. The padded " new " still matches
        // hosts on "new", as Settled is skipped.
        var (choices, notes) = AddClusters.FromTree(rows, (vc, dc, c) => c == "Running", false, " new ");
        // Clusters sharing a name across vCenters get an "@ vc" suffix; "loose", with no cluster
        // name, is neither listed nor counted.
        Assert.Equal(["Part", "prod @ vc1", "prod @ vc2"], choices.Select(c => c.Name));
        Assert.Equal("DC1  ·  vc1  ·  2 of 3 hosts: the other 1 is already on new and is left alone", choices[0].Detail);
        Assert.Equal(["p2", "p3"], choices[0].Unit.Hosts);
        // The NotResponding p3 is in Hosts but not in Expect, while p1, already on the image, is
        // in neither.
        Assert.Equal(["p2"], choices[0].Unit.Expect);
        // For a whole cluster Hosts stays empty and HostsInCluster holds the count.
        Assert.Equal(("DC1  ·  vc1  ·  whole cluster, 1 host", 0, 1), (choices[1].Detail, choices[1].Unit.Hosts.Count, choices[1].Unit.HostsInCluster));
        // b1 is already on "new" but has rule image "ruled", so it is judged against that rule and
        // the cluster is offered.
        Assert.Equal("DC1  ·  vc2  ·  whole cluster, 1 host  ·  rule image ruled", choices[2].Detail);
        Assert.Equal(["Not listed: 1 already in this run, 1 with every host already on its image, 1 with no hosts."], notes);
    }

    [Fact]
    public void SettingsSavesAndFindsEachToolsScriptUnderOneName()
    {
        var s = new Settings();
        var missing = Path.Combine(Path.GetTempPath(), "h1-gone", "Old.ps1");
        // Every tool and job pair, blank or "hosts", must read back the exact path saved for it.
        foreach (var tool in Tools.All)
            foreach (var job in new[] { "", "hosts" })
            {
                var path = Path.Combine(Path.GetTempPath(), "h1-gone", $"{tool.Id}-{job}.ps1");
                s.SetScript(tool, job, path);
                Assert.Equal(path, s.ScriptFor(tool, job));
            }
        var rules = Tools.All.Single(t => t.Id == "rules");
        // Reading the "rules" job of the rules tool must not return the path saved for its "hosts"
        // job.
        Assert.NotEqual(s.ScriptFor(rules, "hosts"), s.ScriptFor(rules, "rules"));

        // here exists on disk, while missing does not but shares its file name with a file put in
        // the app's scripts folder.
        var here = Path.Combine(Directory.CreateTempSubdirectory("h1-settings-").FullName, "Old.ps1");
        var folder = Path.Combine(AppContext.BaseDirectory, "scripts");
        // made records whether this test created the scripts folder, so cleanup removes the folder
        // only in that case.
        var made = !Directory.Exists(folder);
        Directory.CreateDirectory(folder);
        File.WriteAllText(here, "");
        File.WriteAllText(Path.Combine(folder, "Old.ps1"), "");
        try
        {
            s.SetScript(rules, "", here);
            s.SetScript(rules, "hosts", missing);
            s.SetScript(Tools.All[0], "", " ");
            // A saved file that exists is returned as is, and a missing one falls back to the same
            // name under the scripts folder. A blank saved path reads as "". The one-argument
            // ScriptFor reads the blank job.
            Assert.Equal((here, Path.Combine(folder, "Old.ps1"), ""), (s.ScriptFor(rules), s.ScriptFor(rules, "hosts"), s.ScriptFor(Tools.All[0])));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(here)!, true);
            File.Delete(Path.Combine(folder, "Old.ps1"));
            if (made) Directory.Delete(folder);
        }
    }
}
