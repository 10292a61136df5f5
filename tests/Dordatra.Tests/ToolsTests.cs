/*
 * The tests run the PowerShell scripts in tools/ under PowerShell 7 through the app's Lookup, Drs,
 * Band and HostReconnect. The fake JSON files they write stand in for vCenter. Each test gets its
 * own temp folder, created by the constructor and removed by Dispose. The static constructor links
 * tools/ beside the assembly to the checkout's tools folder before any test runs. The Band lane
 * test swaps the engine for a shell script so that the lane's own run waits on a file while DRS
 * and lookups run for real. The last test checks that Install-Update.ps1 applies a ZIP package and
 * refuses one that fails its hash check.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordatra.Engine;
using Dordatra.Model;
using Xunit;

namespace Dordatra.Tests;

/// <summary>
/// The scripts in tools/ under PowerShell 7, driven through the app's own Lookup, Drs and HostReconnect, against the
/// PowerCLI stand-in in stubs/ and the DrsFake and ReconFake files.
/// </summary>
public class ToolsTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "dordatra-tools-" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>
    /// Lookup, Drs and ReconnectWatch look for tools\… beside the assembly (a file name with a backslash on Linux),
    /// then fall back to the path tools/…; a link to the checkout's tools folder there is what they find.
    /// </summary>
    static ToolsTests()
    {
        var link = Path.Combine(AppContext.BaseDirectory, "tools");
        // The Exists check and the create can race with another class doing the same; the catch
        // covers the case where the other class wins.
        try { if (!Directory.Exists(link)) Directory.CreateSymbolicLink(link, Repo.File("tools")); }
        catch (IOException) { /* another test class made it first */ }
    }

    public ToolsTests() => Directory.CreateDirectory(dir);

    public void Dispose() => Directory.Delete(dir, true);

    string Write(string name, string text)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Runs pwsh with the arguments and returns its exit code.</summary>
    static int Pwsh(params string[] args)
    {
        // Both streams are redirected and read to the end before WaitForExit; the output is
        // discarded and only the exit code is returned.
        var psi = new ProcessStartInfo(Repo.Pwsh) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "-NoProfile", "-NonInteractive" }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>A saved sign-in file as LookupCredential holds it: an Export-Clixml of a [pscredential].</summary>
    static string SignInFile(string path, string password)
    {
        // The password goes into single quotes in the command, and Export-Clixml writes the
        // credential to the path.
        Pwsh("-Command", $"[pscredential]::new('administrator@vsphere.local', (ConvertTo-SecureString '{password}' -AsPlainText -Force)) | Export-Clixml '{path}'");
        return path;
    }

    /// <summary>The stand-in vCenter's own account, made once for every test.</summary>
    static readonly Lazy<string> SignIn = new(() =>
        SignInFile(Path.Combine(Path.GetTempPath(), "dordatra-tools-signin-" + Environment.ProcessId + ".xml"), "Stand-in-password-1"));

    /// <summary>
    /// The helper blocks on the lookup task, passes null as the fourth argument, and uses the stubs
    /// folder as the module location.
    /// </summary>
    static LookupResult Lookup(string kind, string server, string signIn, bool trust = false, string onlyCluster = "", string onlyDatacenter = "") =>
        Dordatra.Engine.Lookup.Run(Repo.Pwsh, kind, server, null, trust, Repo.File("stubs"), signIn, CancellationToken.None, onlyCluster, onlyDatacenter)
            .GetAwaiter().GetResult();

    // --- Get-Lookup.ps1 ----------------------------------------------------------------------------------------------

    [Theory]
    [InlineData("tree", "", "", 7, "esx01.example.test|ESXi-8.0U2|ESXi-8.0U2|DC1|CL01|Connected|96000")]
    [InlineData("tree", "CL03", "DC2", 2, "esx21.example.test|ESXi-8.0U2|ESXi-8.0U2|DC2|CL03|Connected|64000")]
    [InlineData("vcvm", "", "", 1, "vc01|mgmt01.example.test")]
    [InlineData("rules", "", "", 3, "Rule-CL01")]
    [InlineData("clusters", "", "", 3, "CL01|DC1")]
    [InlineData("images", "", "", 1, "ESXi-8.0U2")]
    [InlineData("isos", "", "", 1, "[ds-iso01] iso/VMware-VCSA-all-8.0.3.iso")]
    public void LookupReadsEachKindFromTheStandIn(string kind, string onlyCluster, string onlyDatacenter, int count, string first)
    {
        // Fields in the expected first row are '|'-separated; a tree row has seven, compared in
        // order with Name, Image, RuleImage, Datacenter, Cluster, State and CpuTotal.
        var r = Lookup(kind, "vc01.example.test", SignIn.Value, false, onlyCluster, onlyDatacenter);

        Assert.True(r.Ok, r.Error);
        Assert.Equal(count, r.Rows.Count);
        var row = r.Rows[0];
        var fields = first.Split('|');
        Assert.Equal(fields[0], row.Name);
        if (kind == "tree")
        {
            Assert.Equal(fields[1..], new[] { row.Image, row.RuleImage, row.Datacenter, row.Cluster, row.State, row.CpuTotal.ToString() });
            // BuildOfHost reads the build number from the row's Detail text.
            Assert.Equal("22380479", ImageCheck.BuildOfHost(row.Detail));
            Assert.Equal("vc01.example.test", row.Server);
        }
        // Rows with two expected fields (vcvm, clusters) only need the second to appear in Detail;
        // for example, "vc01|mgmt01.example.test" needs mgmt01.example.test there.
        if (fields.Length == 2) Assert.Contains(fields[1], row.Detail);
    }

    [Fact]
    public void LookupReportsARefusedSignInAndACertificateProblem()
    {
        // A credential saved with the wrong password gives a refused sign-in, not a certificate
        // problem.
        var wrong = Lookup("tree", "vc01.example.test", SignInFile(Path.Combine(dir, "wrong.xml"), "wrong"));
        Assert.False(wrong.Ok);
        Assert.False(wrong.CertProblem);
        Assert.Contains("incorrect user name or password", wrong.Error);

        // The certificate names vc01.example.test, not vc01: a problem until the person trusts it for this read.
        var cert = Lookup("clusters", "vc01", SignIn.Value);
        Assert.False(cert.Ok);
        Assert.True(cert.CertProblem);
        // A comma-separated server list that includes vc01 reports the certificate problem too.
        Assert.True(Lookup("vcvm", "vc01.example.test,vc01", SignIn.Value).CertProblem);
        // With trust set, the same read succeeds and returns all three clusters.
        var trusted = Lookup("clusters", "vc01", SignIn.Value, trust: true);
        Assert.True(trusted.Ok, trusted.Error);
        Assert.Equal(3, trusted.Rows.Count);
    }

    // --- Set-ClusterDrs.ps1 ------------------------------------------------------------------------------------------

    const string DrsFile = """
        {"clusters":{
          "CL01":{"enabled":true,"level":"manual",
            "rules":[{"key":101,"name":"Keep app together","kind":"keep together","enabled":true},
                     {"key":102,"name":"App on host 12","kind":"VMs to hosts","enabled":false}],
            "vms":[{"key":"vm-12","name":"app01","level":"partiallyAutomated"},{"key":"vm-13","name":"app02","level":"fullyAutomated"}]},
          "CL02":{"enabled":false,"level":"fullyAutomated"}}}
        """;

    /// <summary>
    /// The wrapper fills the unused positional arguments with empty strings and default, and passes
    /// the fake file path.
    /// </summary>
    static DrsResult Drs(string action, string fake, string cluster = "CL01", string level = "", string rules = "", string vms = "") =>
        Dordatra.Engine.Drs.Run(Repo.Pwsh, action, "vc01.example.test", cluster, level, "", "", "", fake, rules, default, vms).GetAwaiter().GetResult();

    /// <summary>
    /// The file is re-read on every call, so each assert sees what the last Drs run wrote to disk.
    /// </summary>
    static JsonNode Cluster(string fake) => JsonNode.Parse(File.ReadAllText(fake))!["clusters"]!["CL01"]!;

    [Fact]
    public void DrsChecksAutomatesAndPutsBackOnTheStandInFile()
    {
        var fake = Write("drs.json", DrsFile);

        // The check returns only rule 101, because 102 is already disabled, and only vm-12,
        // because vm-13 is already fullyAutomated; each VM token is "key=level".
        var check = Drs("check", fake);
        Assert.True(check.Ok, check.Error);
        Assert.True(check.Enabled);
        Assert.Equal("manual", check.Level);
        Assert.Equal(new DrsRule(101, "Keep app together", "keep together"), Assert.Single(check.Rules));
        Assert.Equal(new DrsVm("vm-12", "app01", "partiallyAutomated", "vm-12=partiallyAutomated"), Assert.Single(check.Vms));

        // Keys 102 and 109 are added to the check's list: 102 is already off, so AlreadyOff is 1,
        // and 109 is absent, so it shows up in Missing.
        var set = Drs("automate", fake, level: check.Level, rules: DrsText.Keys(check.Rules) + ",102,109", vms: DrsText.Tokens(check.Vms));
        Assert.True(set.Ok, set.Error);
        Assert.True(set.Changed);
        Assert.Equal("manual", set.Was);
        Assert.Equal(check.Rules, set.Rules);
        Assert.Equal(check.Vms, set.Vms);
        Assert.Equal(1, set.AlreadyOff);
        Assert.Equal(new[] { 109 }, set.Missing);
        Assert.Equal("fullyAutomated", (string)Cluster(fake)["level"]!);
        // Automate switches off the enabled rule as well as raising the cluster level.
        Assert.False((bool)Cluster(fake)["rules"]![0]!["enabled"]!);

        // Restore is given the values that automate reported, and it returns CL01 to exactly its
        // original JSON.
        var back = Drs("restore", fake, level: set.Was, rules: DrsText.Keys(set.Rules), vms: DrsText.Tokens(set.Vms));
        Assert.True(back.Ok, back.Error);
        Assert.Equal(JsonNode.Parse(DrsFile)!["clusters"]!["CL01"]!.ToJsonString(), Cluster(fake).ToJsonString());

        // DRS switched off since the check: nothing is changed.
        var off = Drs("automate", fake, cluster: "CL02", rules: "5");
        Assert.True(off.Ok, off.Error);
        Assert.False(off.Enabled);
        Assert.False(off.Changed);
    }

    [Fact]
    public void TwoClustersSetAtOnceOnOneFileKeepBothChanges()
    {
        // Both runs read the file, wait, then write it.
        var fake = Write("drs.json", """
            {"clusters":{"CL01":{"enabled":true,"level":"manual","delaySeconds":{"automate":2}},
                         "CL02":{"enabled":true,"level":"manual","delaySeconds":{"automate":2}}}}
            """);
        // Select is lazy, so Task.WhenAll enumerates it and both runs start together; the 2-second
        // delay in the file makes their read and write overlap.
        var runs = new[] { "CL01", "CL02" }.Select(c => Dordatra.Engine.Drs.Run(Repo.Pwsh, "automate", "vc01.example.test", c, "manual", "", "", "", fake));
        Assert.All(Task.WhenAll(runs).GetAwaiter().GetResult(), r => Assert.True(r.Changed, r.Error));
        var clusters = JsonNode.Parse(File.ReadAllText(fake))!["clusters"]!;
        // Both clusters must end fullyAutomated in the shared file; if either write overwrote the
        // other, one would still be manual.
        Assert.Equal(["fullyAutomated", "fullyAutomated"], new[] { "CL01", "CL02" }.Select(c => (string)clusters[c]!["level"]!));
    }

    [Fact]
    public void DrsFailuresUndoOrReportWhatIsLeft()
    {
        var fake = Write("drs.json", DrsFile);
        var file = JsonNode.Parse(DrsFile)!;
        // The fail entries make both automate and restore on CL01 fail with the same message.
        file["clusters"]!["CL01"]!["fail"] = new JsonObject { ["automate"] = "vCenter went away.", ["restore"] = "vCenter went away." };
        File.WriteAllText(fake, file.ToJsonString());
        var rules = new[] { new DrsRule(101, "Keep app together", "keep together") };
        var vms = new[] { new DrsVm("vm-12", "app01", "partiallyAutomated", "vm-12=partiallyAutomated") };

        // A failed automate puts back the level it had already set, so nothing is left.
        var set = Drs("automate", fake, level: "manual", rules: "101", vms: "vm-12=partiallyAutomated");
        Assert.False(set.Ok);
        Assert.Equal("vCenter went away.", set.Error);
        // A failed automate reports StillLeft; here it holds no level, rules or VMs, since the
        // level was put back.
        var left = set.StillLeft!.Value;
        Assert.False(left.Level);
        Assert.Empty(left.Rules);
        Assert.Empty(left.Vms);
        Assert.Equal("manual", (string)Cluster(fake)["level"]!);

        // A restore that fails after the level is back leaves the rule and the override, and says so.
        var cl01 = file["clusters"]!["CL01"]!;
        (cl01["level"], cl01["rules"]![0]!["enabled"], cl01["vms"]![0]!["level"]) = ("fullyAutomated", false, "fullyAutomated");
        File.WriteAllText(fake, file.ToJsonString());
        var back = Drs("restore", fake, level: "manual", rules: "101", vms: "vm-12=partiallyAutomated");
        Assert.False(back.Ok);
        // Narrow combines the intended level, rules and VMs with the failed result; it returns
        // what still needs putting back and whether that must be done by hand.
        var (was, leftRules, leftVms, byHand) = DrsText.Narrow("manual", rules, vms, back);
        Assert.True(byHand);
        Assert.Equal("fullyAutomated", was);
        Assert.Equal(rules, leftRules);
        Assert.Equal(vms, leftVms);
    }

    // --- A Band lane -------------------------------------------------------------------------------------------------

    /// <summary>The lane notes its DRS changes in the DrsLedger: so in the ledger's collection, with the ledger in a temp folder.</summary>
    [Collection(nameof(DrsLedger))]
    public class BandLane
    {
        [Fact]
        public void ABandLaneSetsDrsPutsItBackAndChecksTheImages()
        {
            // A ToolsTests instance supplies the temp folder and Write; the using statement
            // deletes the folder at the end.
            using var tools = new ToolsTests();
            var dir = tools.dir;
            var fake = tools.Write("drs.json", DrsFile);
            var stop = Path.Combine(dir, "stop");
            // The lane's script run waits for the stop file; everything else (DRS, the image read) is PowerShell 7.
            var engine = tools.Write("engine.sh", $"#!/bin/sh\ncase \" $* \" in *\" -Pipe \"*) while [ ! -f '{stop}' ]; do sleep 0.2; done; exit 0;; esac\nexec '{Repo.Pwsh}' \"$@\"\n");
            // The shell script needs the execute bit; SetUnixFileMode throws on Windows, so the
            // test runs only on Unix-like systems.
            File.SetUnixFileMode(engine, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var esxi = Tools.All.First(t => t.Id == "esxi");
            var choices = new RunChoices { VCenters = ["vc01.example.test"], AtOnce = 1, Live = true, Restart = true, Image = "ESXi-8.0U3b" };
            var settings = new Settings { HostReconnect = false, LookupModules = Repo.File("stubs"), LookupCredential = SignIn.Value };
            // The lane gets the fake DRS file, a work unit with an empty host list, and sign-in
            // callbacks that do nothing.
            var band = new Band(esxi, Path.Combine(dir, "Patch.ps1"), engine, settings, null, fake, "", new RunModel(esxi, choices), choices,
                new Dictionary<string, string>(), [new WorkUnit("vc01.example.test", "DC1", "CL01", new List<string>(), 3)], (_, _, _, _) => { }, () => null)
                {
                    // What the window hands it: its ReadClusterNow, a read of the one cluster.
                    ReadCluster = u => Engine.Lookup.Run(engine, "tree", u.VCenter, null, false, settings.LookupModules, settings.LookupCredential, CancellationToken.None, u.Cluster, u.Datacenter),
                };
            var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // XDG_DATA_HOME points at the temp folder so the DrsLedger is written there; the
            // finally block puts the old value back.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            try
            {
                var lane = Assert.Single(band.Lanes);
                // Tiles are added by hand because the waiting script run adds none, and the image
                // check marks them.
                foreach (var n in new[] { "esx01", "esx02", "esx03" }) lane.Model.Tiles.Add(new TileVm(n + ".example.test", "CL01"));
                // Until ticks the band every 100 ms for up to 60 s; it does not fail on its own,
                // so the asserts that follow report any timeout.
                void Until(Func<bool> done)
                {
                    var until = DateTime.Now.AddSeconds(60);
                    while (!done() && DateTime.Now < until) { band.Tick(); Thread.Sleep(100); }
                }

                // DRS is automated while the lane's script is still waiting on the stop file.
                Until(() => lane.Drs == "changed");
                Assert.Equal("fullyAutomated", (string)Cluster(fake)["level"]!);
                Assert.Contains(lane.Model.Log, l => l.Text.StartsWith("DRS on 'CL01' was Manual: set to Fully automated for this cluster."));

                // Writing the stop file lets the script exit, after which the lane restores DRS
                // and checks the images.
                File.WriteAllText(stop, "");
                Until(() => lane.Drs == "restored" && lane.Check == "done");
                Assert.Equal(JsonNode.Parse(DrsFile)!["clusters"]!["CL01"]!.ToJsonString(), Cluster(fake).ToJsonString());
                Assert.Equal("1 of 3 hosts is not on the target image ESXi-8.0U2: esx03.example.test.", lane.CheckWords);
                // Tiles[2] is esx03, the one host the check reports off target.
                Assert.Equal("Needs attention: " + ImageCheck.OffTarget, lane.Model.Tiles[2].Status);
            }
            finally { band.KillEverything(); Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
        }
    }

    // --- Watch-HostReconnect.ps1 -------------------------------------------------------------------------------------

    [Fact]
    public void ReconnectWatchOnTheStandInFileReachesTheTiles()
    {
        // Each host has its state before the watch, a timeline of state changes and the replies
        // given to successive reconnect attempts.
        var fake = Write("recon.json", """
            {"hosts":[
              {"cluster":"CL01","name":"esx01.example.test","before":"Connected","timeline":[{"after":3,"state":"Disconnected","weak":"A general system error occurred: the password does not meet the requirements"}],"attempts":["weak","ok"]},
              {"cluster":"CL01","name":"esx02.example.test","before":"Disconnected"},
              {"cluster":"CL01","name":"esx03.example.test","before":"Connected","timeline":[{"after":3,"state":"Disconnected"}],"attempts":["managed"]},
              {"cluster":"CL01","name":"esx04.example.test","before":"Connected","timeline":[{"after":3,"state":"Disconnected"},{"after":14,"state":"Connected"}],"attempts":["busy","Timed out.","Timed out.","Timed out."]},
              {"cluster":"CL01","name":"esx05.example.test","before":"Connected","timeline":[{"after":14,"state":"Disconnected"}],"attempts":["auth"]},
              {"cluster":"CL02","name":"esx06.example.test","before":"Connected","timeline":[{"after":3,"state":"Disconnected"}]}]}
            """);
        var model = new RunModel(Tools.All.First(t => t.Id == "esxi"), new RunChoices());
        // esx06 belongs to CL02 and gets no tile; the watch is for CL01 only.
        foreach (var n in new[] { "esx01", "esx02", "esx03", "esx04", "esx05" }) model.Tiles.Add(new TileVm(n + ".example.test", "CL01"));
        var watch = new HostReconnect(model, "CL01");

        watch.Start(Repo.Pwsh, "vc01.example.test", [], "", "", "root", "", "", fake, "1,1,2");
        var until = DateTime.Now.AddSeconds(60);
        string Words(string host) => model.Tiles.First(t => t.Name.StartsWith(host)).Recon;
        // The loop pumps every 200 ms until esx01 is done, esx04 is connected again and two hosts
        // are left to handle by hand, or until 60 s pass.
        while (DateTime.Now < until && !(Words("esx01") == ReconText.Done && Words("esx04") == "Connected again" && watch.ByHand.Count == 2))
        {
            watch.Pump();
            Thread.Sleep(200);
        }
        // The watch is stopped before the asserts so no further events change the tiles.
        watch.Stop();

        Assert.Equal(ReconText.Done, Words("esx01"));
        // esx02 was already Disconnected before the watch, so its tile stays empty and it is named
        // in the Ready note instead.
        Assert.Equal("", Words("esx02"));
        Assert.Equal("Connected again", Words("esx04"));
        // esx03 (managed by another vCenter) and esx05 (root sign-in refused) are left by hand;
        // Order sorts them so the assert does not depend on event order.
        Assert.Equal(new[] { "esx03.example.test", "esx05.example.test" }, watch.ByHand.Order());
        var notes = model.Log.Select(l => l.Text).ToList();
        Assert.Contains(ReconText.Ready("CL01", ["esx02.example.test"]), notes);
        Assert.Contains(notes, n => n.StartsWith("esx01.example.test came back Disconnected: vCenter could not finish connecting it"));
        // esx01's first attempt hits the weak-password error, and its second succeeds, which
        // matches Ok("esx01.example.test", 2).
        Assert.Contains(notes, n => n.StartsWith("esx01.example.test: attempt 1 of 3 was refused with the weak-password error again."));
        Assert.Contains(ReconText.Ok("esx01.example.test", 2), notes);
        Assert.Contains(notes, n => n.StartsWith("esx03.example.test: the host says another vCenter manages it"));
        Assert.Contains(notes, n => n.StartsWith("esx04.example.test: vCenter is already working on this host"));
        // esx04 stops retrying after its 3 timed-out attempts, even though it later reconnects on
        // its own.
        Assert.Contains(ReconText.GaveUp("esx04.example.test", 3, "other", "Timed out."), notes);
        Assert.Contains(notes, n => n.StartsWith("vCenter refused the ESXi root sign-in for esx05.example.test"));
        // esx06 is another cluster's.
        Assert.DoesNotContain(notes, n => n.Contains("esx06"));
    }

    // --- Install-Update.ps1 ------------------------------------------------------------------------------------------

    static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    /// <summary>A package ZIP with its files under pkg/, its manifest listing them; <paramref name="badHash"/>, when given, is listed for every file.</summary>
    string Package(Dictionary<string, string> files, string? badHash = null)
    {
        // The old ZIP is deleted first so that Create mode starts an empty archive at the same
        // path.
        var zipPath = Path.Combine(dir, "package.zip");
        File.Delete(zipPath);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        void Add(string name, string text)
        {
            using var w = new StreamWriter(zip.CreateEntry("pkg/" + name).Open());
            w.Write(text);
        }
        // The list is lazy, so the hashes are computed when Serialize enumerates it; each hash is
        // of the file's UTF-8 bytes unless badHash replaces it.
        var list = files.Select(f => new { path = f.Key, sha256 = badHash ?? Sha(System.Text.Encoding.UTF8.GetBytes(f.Value)), size = f.Value.Length });
        foreach (var f in files) Add(f.Key, f.Value);
        // Beside the files, the package holds a DORDATRA.PACKAGE marker, a VERSION file and the
        // manifest.
        Add("DORDATRA.PACKAGE", "");
        Add("VERSION", "1.1.0\n");
        Add("MANIFEST.json", JsonSerializer.Serialize(new { schema = "dordatra-package/1", version = "1.1.0", files = list }));
        return zipPath;
    }

    [Fact]
    public void InstallUpdateAppliesAPackageAndRefusesABadOne()
    {
        var root = Path.Combine(dir, "install");
        // The current install: version 1.0.0, a local toolkit.json, an old tool, and two scripts,
        // only one of which is in the installed manifest.
        foreach (var (name, text) in new[] { ("VERSION", "1.0.0"), ("toolkit.json", "{\"DrsCheck\":false}"), ("tools/Get-Lookup.ps1", "old"),
                     ("scripts/Site.ps1", "changed here"), ("scripts/Shipped.ps1", "shipped 1.0") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, name))!);
            File.WriteAllText(Path.Combine(root, name), text);
        }
        File.WriteAllText(Path.Combine(root, "MANIFEST.json"),
            JsonSerializer.Serialize(new { files = new[] { new { path = "scripts/Shipped.ps1", sha256 = Sha("shipped 1.0"u8.ToArray()) } } }));
        var files = new Dictionary<string, string>
        {
            ["tools/Get-Lookup.ps1"] = "new", ["tools/Watch-HostReconnect.ps1"] = "added", ["toolkit.json"] = "{}",
            ["scripts/Site.ps1"] = "shipped 1.1", ["scripts/Shipped.ps1"] = "shipped 1.1",
        };
        // The pwsh process has already exited when its id is passed as -WaitPid.
        var gone = Process.Start(Repo.Pwsh, "-NoProfile -Command exit")!;
        gone.WaitForExit();
        int Install(string zip) => Pwsh("-File", Repo.File("tools", "Install-Update.ps1"), "-Package", zip, "-InstallRoot", root, "-WaitPid", gone.Id.ToString());
        string Read(string name) => File.ReadAllText(Path.Combine(root, name));

        // A package whose manifest lists badHash for every file makes the script exit 1 and leaves
        // VERSION and the old tool unchanged.
        Assert.Equal(1, Install(Package(files, badHash: new string('0', 64))));
        Assert.Equal(("1.0.0", "old"), (Read("VERSION"), Read("tools/Get-Lookup.ps1")));

        Assert.Equal(0, Install(Package(files)));
        Assert.Equal("1.1.0", Read("VERSION").Trim());
        Assert.Equal(("new", "added", "shipped 1.1"), (Read("tools/Get-Lookup.ps1"), Read("tools/Watch-HostReconnect.ps1"), Read("scripts/Shipped.ps1")));
        // toolkit.json and Site.ps1 keep their local content, while Shipped.ps1, whose content
        // matched its hash in the installed manifest, is replaced.
        Assert.Equal(("{\"DrsCheck\":false}", "changed here"), (Read("toolkit.json"), Read("scripts/Site.ps1")));
        // The files that were replaced are copied under output/updates in a folder named 1.1.0-
        // followed by a suffix.
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(root, "output", "updates"), "1.1.0-*"));
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "tools", "Get-Lookup.ps1")));
    }
}
