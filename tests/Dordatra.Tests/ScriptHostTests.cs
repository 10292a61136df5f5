/*
 * Each test runs a PowerShell script through the engine's ScriptRun, with engine/ScriptHost.ps1 as
 * the host under PowerShell 7, and feeds every event it raises into a RunModel. The tests then
 * check the model's tiles, log, phase and headline. Run answers each sign-in request in turn from
 * a queue of replies and polls until the process has finished and its event queue is empty. The
 * Band test drives a whole lane by calling Tick instead, and the Theory checks the three ways a
 * run ends as failed.
 */
using System.Text;
using Dordatra.Engine;
using Dordatra.Model;
using Xunit;

namespace Dordatra.Tests;

/// <summary>ScriptRun running engine/ScriptHost.ps1 under PowerShell 7, its events applied to a RunModel.</summary>
public class ScriptHostTests
{
    /// <summary>
    /// First throws when no tool has the id, so a wrong id fails the test at once.
    /// </summary>
    static ToolDef Tool(string id) => Tools.All.First(t => t.Id == id);

    /// <summary>A sign-in reply as the window sends it. The blob is the password's UTF-16LE bytes in hex: off Windows,
    /// ConvertTo-SecureString reads it without DPAPI.</summary>
    static string Signed(string user, string password) =>
        $$"""{"password":"{{Convert.ToHexString(Encoding.Unicode.GetBytes(password)).ToLowerInvariant()}}","user":"{{user}}"}""";

    /// <summary>Runs a script under the host as the window does, answering each sign-in request with the next reply;
    /// the requests' messages go into <paramref name="asked"/>, marked when the host marks them shared.</summary>
    static RunModel Run(ToolDef tool, RunChoices choices, string script, Dictionary<string, string> ps,
        string[]? replies = null, string? testCreds = null, List<string>? asked = null)
    {
        // Run sets the host path through a process-wide environment variable before Start, so
        // every test that starts a run sets the same value first.
        Environment.SetEnvironmentVariable("DORDATRA_HOST", Repo.File("engine", "ScriptHost.ps1"));
        var run = new ScriptRun(script, Repo.Pwsh);
        var model = new RunModel(tool, choices);
        // Replies are used in order, one per signin event; once they run out, each later request
        // is answered with "{}".
        var answers = new Queue<string>(replies ?? []);
        // Start takes the tool's probes JSON, the parameter map, an optional test-credentials JSON
        // and the tool's share pattern.
        run.Start(tool.ProbesJson, ps, testCreds, tool.SharePattern);
        // The two-minute limit turns a host that never finishes into a failed assert rather than a
        // test run that never ends.
        var until = DateTime.Now.AddMinutes(2);
        // Stopping at Finished alone would drop events still queued after the process ended, so
        // the loop also waits until the queue is empty.
        while (!run.Finished || !run.Events.IsEmpty)
        {
            Assert.True(DateTime.Now < until, "The script host did not finish.");
            // With nothing queued, the loop sleeps 20 ms and polls again.
            if (!run.Events.TryDequeue(out var e)) { Thread.Sleep(20); continue; }
            // Sign-in events are applied to the model like any other event before the reply below
            // is sent.
            model.Apply(e);
            if (e.T != "signin") continue;
            asked?.Add(e.Str("m") + (e.Bool("share") ? " (shared)" : ""));
            // Every signin event gets exactly one reply, so the host is never left waiting for an
            // answer.
            run.Reply(answers.Count > 0 ? answers.Dequeue() : "{}");
        }
        return model;
    }

    /// <summary>
    /// The first 8 hex characters of a GUID give each script its own temp file name.
    /// </summary>
    static string Script(string body)
    {
        var path = Path.Combine(Path.GetTempPath(), "dordatra-host-" + Guid.NewGuid().ToString("N")[..8] + ".ps1");
        File.WriteAllText(path, body);
        return path;
    }

    /// <summary>
    /// Any log line that contains the text counts, not only an exact match.
    /// </summary>
    static bool Logged(RunModel m, string text) => m.Log.Any(l => l.Text.Contains(text));

    /// <summary>
    /// Tiles are rendered as "Name: Status" in the model's order, which the asserts compare as a
    /// whole list.
    /// </summary>
    static IEnumerable<string> Tiles(RunModel m) => m.Tiles.Select(t => t.Name + ": " + t.Status);

    [Fact]
    public void RuleStandInLinesBecomeTiles()
    {
        // No replies are passed here, so the sign-in is answered from testCreds, which the log
        // line asserted at 60 confirms.
        var m = Run(Tool("rules"), new RunChoices { Job = "rules", Image = "ESXi-8.0U3b" }, Repo.File("tests", "Stub-Set-AutoDeployRuleImage.ps1"),
            new() { ["VCenter"] = "vc01.example.test", ["ImageProfileName"] = "ESXi-8.0U3b", ["DeployRules"] = "Rule-CL01,Rule-X" },
            testCreds: """[{"Name":"vCenter account","Value":"ops|pw"}]""");
        Assert.Equal(["Rule-CL01: Would change", "Rule-X: Failed"], Tiles(m));
        Assert.True(Logged(m, "answered from the test credentials"));
        Assert.Equal(("vc01.example.test", "failed"), (m.VCenter, m.Phase));
    }

    [Fact]
    public void PatchingStandInRecordsBecomeHostTiles()
    {
        var asked = new List<string>();
        // The two replies answer, in order, the shared vCenter request and the cluster's ESXi root
        // request recorded in asked.
        var m = Run(Tool("esxi"), new RunChoices(), Repo.File("tests", "Stub-Invoke-AutoDeployFirmwareBatchControl.ps1"),
            new() { ["HostNames"] = "esx01.example.test,esx02.example.test", ["Answers"] = "1,vc01.example.test,1,2,1,3" },
            [Signed("administrator@vsphere.local", "pw"), Signed("root", "pw")], asked: asked);
        Assert.Equal(["vCenter account for vc01.example.test (shared)", "ESXi root password for cluster 'CL01'"], asked);
        // esx03 is not in HostNames yet gets a tile, and it comes before the two named hosts.
        Assert.Equal(["esx03.example.test: Left out by the script",
            "esx01.example.test: Dry run done: would restart onto the new image",
            "esx02.example.test: Dry run done: would restart onto the new image"], Tiles(m));
        Assert.Equal(("CL01", "done"), (m.Cluster, m.Phase));
        Assert.Contains(m.Summary, r => r.Stage == "ClusterComplete" && r.Result == "Completed");
    }

    [Fact]
    public void BandLaneEndsFromItsScriptsOutcome()
    {
        // This test builds a Band rather than calling Run, so it sets the host variable itself.
        Environment.SetEnvironmentVariable("DORDATRA_HOST", Repo.File("engine", "ScriptHost.ps1"));
        var combined = new RunModel(Tool("esxi"), new RunChoices());
        // The sign-in callback refers to band, so the variable is declared before the constructor
        // call it appears in.
        Band? band = null;
        // The callback answers a typed sign-in on the lane with the user and an empty password;
        // the last lambda supplies a saved sign-in.
        band = new Band(Tool("esxi"), Repo.File("tests", "Stub-Invoke-AutoDeployFirmwareBatchControl.ps1"), Repo.Pwsh,
            new Settings { DrsCheck = false }, null, "", "", combined, new RunChoices { VCenters = ["vc01.example.test"], AtOnce = 1 },
            new() { ["Answers"] = "1,vc01.example.test,1,2,1,3" }, [new WorkUnit("vc01.example.test", "DC1", "CL01", ["esx01.example.test"], 3)],
            (_, lane, message, user) => band!.SignInTyped(lane!, message, user, ""), () => new SignIn("administrator@vsphere.local", ""));
        var until = DateTime.Now.AddMinutes(2);
        // A Band advances only when Tick is called, so the loop ticks every 50 ms until Final,
        // failing after two minutes.
        while (!band.Final)
        {
            Assert.True(DateTime.Now < until, "The band did not finish.");
            band.Tick();
            Thread.Sleep(50);
        }
        Assert.Equal("done", Assert.Single(band.Lanes).State);
        Assert.Equal(["esx02.example.test: Left out by the script", "esx03.example.test: Left out by the script",
            "esx01.example.test: Dry run done: would restart onto the new image"], Tiles(combined));
    }

    [Fact]
    public void VcenterStandInStagesBecomeTiles()
    {
        // The temp folder is passed as the script's LogFolder.
        var folder = Directory.CreateTempSubdirectory("dordatra-vcu").FullName;
        // Each "@cred:user|message" value becomes a sign-in request, and the three replies answer
        // them in order.
        var m = Run(Tool("vcu"), new RunChoices { Nodes = ["vc01.example.test"] }, Repo.File("tests", "Stub-Invoke-VvfVCenterUpgrade.ps1"),
            new()
            {
                ["VCenterCsvText"] = "VCenter,EsxiHost,VmName\nvc01.example.test,mgmt01.example.test,", ["IsoPath"] = "[ds-iso01] iso/VMware-VCSA-all-8.0.3.iso",
                ["LogFolder"] = folder, ["DryRun"] = "true", ["EsxiCredential"] = "@cred:root|ESXi root",
                ["VCenterRootCredential"] = "@cred:root|vCenter appliance root", ["SsoCredential"] = "@cred:administrator@vsphere.local|SSO administrator",
            },
            [Signed("root", "a"), Signed("root", "b"), Signed("administrator@vsphere.local", "c")]);
        Assert.Equal(["vc01.example.test: Ready"], Tiles(m));
        Assert.True(Logged(m, ">> vc01.example.test: ISO mounted"));
        Assert.Equal("Dry run passed", m.Headline);
    }

    [Fact]
    public void ParametersProbesAndSignInsReachTheScript()
    {
        var script = Script("""
            param([switch]$Apply, [string[]]$DeployRules, [int]$Count, [pscredential]$EsxiCredential)
            Set-StrictMode -Version Latest
            function Set-NodeStage {
                param($Node, $Stage, $Detail, $Percent)
                Write-Host "stage $Stage"
            }
            Write-Host "Apply=$Apply Rules=$($DeployRules -join '|') Count=$($Count + 1) Esxi=$($EsxiCredential.UserName)/$($EsxiCredential.GetNetworkCredential().Password)"
            $vc = Get-Credential -Message 'vCenter account for vc1.example.test' -UserName admin
            Write-Host "vCenter=$($vc.UserName)/$($vc.GetNetworkCredential().Password)" -ForegroundColor Green
            $sso = Get-Credential -Message 'SSO administrator'
            Write-Host "SSO cancelled=$($null -eq $sso)"
            Set-NodeStage -Node ([pscustomobject]@{ Name = 'vc1.example.test' }) -Stage Upgraded -Detail '8.0.3' -Percent 100
            [pscustomobject]@{ Name = 'CL01'; Hosts = 3 } | Out-GridView -Title 'Clusters'
            Write-Warning 'careful'
            Write-Information '{"Level":"Warn","Target":"CL01","Message":"slow"}'
            'plain output'
            """);
        // "True" binds the switch, "r1, r2" becomes a two-item array with the space trimmed, and
        // "41" binds as an int, which the script prints as 42; "Nope" is only logged as unknown
        // and the run still ends done.
        var m = Run(Tool("vcu"), new RunChoices(), script,
            new() { ["Apply"] = "True", ["DeployRules"] = "r1, r2", ["Count"] = "41", ["EsxiCredential"] = "@cred:root|ESXi root", ["Nope"] = "x" },
            [Signed("root", "pw1"), Signed("ops", "pw2"), """{"cancel":true}"""]);

        Assert.True(Logged(m, "The script has no parameter -Nope"));
        Assert.True(Logged(m, "Apply=True Rules=r1|r2 Count=42 Esxi=root/pw1"));
        // Write-Host with a green foreground becomes a log line of kind "ok".
        Assert.Contains(m.Log, l => l.Text == "vCenter=ops/pw2" && l.Kind == "ok");
        Assert.True(Logged(m, "SSO cancelled=True"));
        Assert.True(Logged(m, "The script showed a table: Clusters (1 rows)."));
        // A warning, a JSON Write-Information with Target and Message, and plain pipeline output
        // come out as the last three warn or info lines, in that order.
        Assert.Equal(["WARNING: careful", "CL01: slow", "plain output"], m.Log.Where(l => l.Kind is "warn" or "info").Select(l => l.Text).TakeLast(3));
        var tile = Assert.Single(m.Tiles);
        Assert.Equal(("vc1.example.test", "Upgraded to 8.0.3"), (tile.Name, tile.Status));
        Assert.Equal("done", m.Phase);
    }

    /// <summary>
    /// The three cases are a non-zero exit code, a thrown error, and a credential parameter whose
    /// sign-in is cancelled before the script starts.
    /// </summary>
    [Theory]
    [InlineData("Write-Host 'half'; exit 3", "The script ended with exit code 3", "")]
    [InlineData("Write-Error 'soft'; throw 'Disk full'", "The script stopped with an error", "Disk full")]
    [InlineData("param([pscredential]$SsoCredential) Write-Host 'ran'", "The script stopped with an error", "The sign-in 'SSO administrator' was cancelled, so the script was not started.")]
    public void FailuresEndTheRunAsFailed(string body, string headline, string sub)
    {
        // Only the param case gets SsoCredential; the single cancel reply is used only if a
        // sign-in is asked.
        var m = Run(Tool("image"), new RunChoices(), Script(body),
            body.StartsWith("param") ? new() { ["SsoCredential"] = "@cred:administrator@vsphere.local|SSO administrator" } : new(),
            ["""{"cancel":true}"""]);
        Assert.Equal(("failed", headline), (m.Phase, m.Headline));
        if (sub.Length > 0) Assert.Equal(sub, m.Sub);
        // No case logs "ran": the third script never starts, and the first two never print it.
        Assert.False(Logged(m, "ran"));
    }
}
