/*
 * Lists the tools in page order and, for each one, the replies given to its script's console
 * prompts. Each AutoAnswer pairs a case-insensitive prompt pattern with a function of the RunModel
 * that returns the reply or null, a reason for the page, and optional Says text built from the
 * model and the reply. Several answers share one prompt and return null unless their condition
 * holds. The guarded exits are listed ahead of the ordinary pick for the same prompt. The esxi and
 * fw tools share one answer set, built by PatchingAnswers with a different upgrade mode. The
 * cluster image tool answers "Choose 1, 2 or 3" only after a recent "--- vCenters ---" heading:
 * "2" for two or more vCenters, "1" for exactly one, and null for none.
 */
using System.Text.RegularExpressions;

namespace Dordatra.Model;

/// <summary>
/// One automatic answer: when the script asks something matching Prompt, say only what Answer gives, and put
/// Why in the page's "What is done for you" list.
/// </summary>
public sealed record AutoAnswer(
    Regex Prompt,
    Func<RunModel, string?> Answer,
    string Why,
    Func<RunModel, string, string>? Says = null);

/// <summary>
/// Describes one tool: its identity and page text, the Settings property naming its script, and its
/// prompt handling. Kind drives both the script Settings resolves and the Thing label, so esxi and
/// fw both read "Hosts" and ClusterImage falls to "Clusters".
/// </summary>
public sealed class ToolDef
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Group { get; init; }
    public required string Blurb { get; init; }
    public required ToolKind Kind { get; init; }
    /// <summary>
    /// Holds a Settings property name taken with nameof, e.g. VcUpgradeScript. The esxi and fw
    /// tools both name AutoDeployScript.
    /// </summary>
    public required string ScriptSetting { get; init; }

    /// <summary>
    /// Among the entries in All, only esxi sets this.
    /// </summary>
    public bool Parallel { get; init; }

    /// <summary>Where this script says what it is doing, for the details view</summary>
    public string ProbesJson { get; init; } = "[]";

    /// <summary>The automatic answers, in the order asked</summary>
    public List<AutoAnswer> Answers { get; init; } = [];

    /// <summary>Menus the script shows while we are mid answer</summary>
    public List<Regex> Menus { get; init; } = [];

    /// <summary>The stages of the run, for the bar</summary>
    public string[] Steps { get; init; } = [];

    /// <summary>What the method changes on the machine, for the start page</summary>
    public string Changes { get; init; } = "";

    /// <summary>The account prompt, for the account sharing guard</summary>
    public string SharePattern { get; init; } = "";

    /// <summary>The proof it connected</summary>
    public string ShareProof { get; init; } = "";

    /// <summary>What this step runs against, for its row on the page ("Hosts", "Rules",
    /// "vCenters", "Clusters").</summary>
    public string Thing => Kind switch
    {
        ToolKind.Patching => "Hosts",
        ToolKind.AutoDeploy => "Rules",
        ToolKind.VcUpgrade => "vCenters",
        _ => "Clusters",
    };
}

/// <summary>
/// The tools, in page order, and the answers given to their scripts' questions for the user.
/// </summary>
public static class Tools
{
    /// <summary>
    /// A JSON array describing one script function, Add-SummaryRecord, of kind rec, with the six
    /// variables read from it. The esxi and fw tools share it, vcu has its own Set-NodeStage entry,
    /// and the other tools keep the empty array.
    /// </summary>
    const string SummaryProbe =
        "[{\"fn\":\"Add-SummaryRecord\",\"kind\":\"rec\",\"vars\":[\"Stage\",\"Batch\",\"HostName\",\"Action\",\"Result\",\"Details\"]}]";

    /// <summary>
    /// Every prompt and menu pattern is built here, so all matching ignores case. Compiled makes
    /// each Regex costlier to create but faster to match repeatedly.
    /// </summary>
    static Regex R(string p) => new(p, RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The mode argument is the literal reply to "Select upgrade mode": "1" means ESXi upgrade
    /// only, used by esxi, and "2" means firmware, used by fw. The same test picks the reason and
    /// the Says text.
    /// </summary>
    static List<AutoAnswer> PatchingAnswers(string mode)
    {
        // The prefix for ordinary picks. The exit answers use their own "TOLD THE SCRIPT" wording
        // instead.
        const string say = "SET FOR YOU: ";
        // Trace for run mode: with StopBeforeHosts false and Live true, the first answer gives
        // null and the second gives "1"; with StopBeforeHosts true the first gives "3". Batch mode
        // checks the two exits before choosing "2" for SingleHost or "1" for Auto. The vCenter
        // prompt gets null when VCenters is empty, and the image profile prompt gets null when
        // Image is empty. Next action tries cancellation, then OneCluster, then "1" while
        // ScopeQueue has entries, and gets null from all three otherwise.
        return
        [
            new(R(@"^Select upgrade mode\b"), _ => mode,
                mode == "1" ? "ESXi upgrade only, the tool you picked" : "firmware upgrade, the tool you picked",
                (_, _) => mode == "1" ? say + "ESXi upgrade only, as this tab does." : say + "firmware upgrade, as this tab does."),
            new(R(@"^Select run mode\b"), m => m.Choices.StopBeforeHosts ? "3" : null,
                "the script's own Exit, because this cluster's DRS check did not pass (nothing is done to the cluster)",
                (_, _) => "TOLD THE SCRIPT TO EXIT HERE (its own Exit), because this cluster's DRS check did not pass. Nothing is done to the cluster."),
            new(R(@"^Select run mode\b"), m => m.Choices.Live ? "1" : "2",
                "the run mode you picked",
                (m, _) => m.Choices.Live ? say + "LIVE run, as you started it." : say + "dry run, as you started it. Nothing is changed."),
            new(R(@"^Select batch mode\b"), m => m.Choices.StopBeforeHosts ? "3" : null,
                "the script's own Exit, because this cluster's DRS check did not pass (no host is touched)",
                (_, _) => "TOLD THE SCRIPT TO EXIT HERE (its own Exit), because this cluster's DRS check did not pass. No host is touched."),
            new(R(@"^Select batch mode\b"), m => m.Choices.CancelledBeforeHosts ? "3" : null,
                "the script's own Exit, because you cancelled this cluster's ESXi root password (no host is touched)",
                (_, _) => "TOLD THE SCRIPT TO EXIT HERE (its own Exit), because you cancelled this cluster's ESXi root password. No host is touched."),
            new(R(@"^Select batch mode\b"), m => m.Choices.SingleHost ? "2" : "1",
                "the batch mode you picked",
                (m, _) => m.Choices.SingleHost
                    ? say + "one host at a time, as you picked. No host is held back for capacity in this mode: one is taken whatever the cluster's headroom, and the script warns as it takes it if the cluster is short of resources."
                    : say + "Auto, as you picked. The script sizes each group of hosts from the cluster's live capacity, never more than half the cluster."),
            new(R(@"^Enter vCenter FQDN or IP"), m => m.Choices.VCenters.FirstOrDefault(),
                "the vCenter you entered",
                (_, a) => say + "vCenter " + a + ", as you entered it."),
            new(R(@"^Image profile for\b"), m => m.Choices.Image.Length > 0 ? m.Choices.Image : null,
                "the image profile you entered on the start page",
                (_, a) => say + "image profile " + a + ", as you entered it on the start page. The script asked because it could not read this cluster's"
                    + " Autodeploy rule."),
            // after each cluster: stop if we gave the password up, do not go on past the last one picked,
            // and go on to the next picked cluster otherwise
            new(R(@"^Select next action\b"), m => m.Choices.CancelledBeforeHosts ? "3" : null,
                "the script's own Exit, because you cancelled a cluster's ESXi root password (the run ends here; no"
                + " further cluster is started)",
                (_, _) => "TOLD THE SCRIPT TO EXIT HERE (its own Exit), because you cancelled a cluster's ESXi root password. The run ends here; no further cluster is started."),
            new(R(@"^Select next action\b"), m => m.Choices.OneCluster ? "3" : null,
                "the clusters you picked (each runs in its own copy of the script, which exits when its cluster is done)",
                (_, _) => "TOLD THE SCRIPT TO EXIT: this copy of the script has done its one cluster."),
            new(R(@"^Select next action\b"), m => m.ScopeQueue.Count > 0 ? "1" : null,
                "the clusters you ticked (the next one is picked for you)",
                (m, _) => $"TOLD THE SCRIPT TO GO ON to the next cluster you ticked ({m.ScopeQueue.Count} still to do)."),
        ];
    }

    /// <summary>
    /// Menu patterns match whole lines: a run, upgrade or batch mode header ending in a colon, and
    /// the step 27 banner. The answer prompts, by contrast, only anchor the start of the line.
    /// </summary>
    static List<Regex> PatchingMenus() =>
    [
        R(@"^Select (run|upgrade|batch) mode:\s*$"),
        R(@"^STEP 27 - COMPLETE SCRIPT / NEXT ACTION\s*$"),
    ];

    /// <summary>
    /// Page order is vCenter upgrade, cluster image, Autodeploy rules, then the two host tools. The
    /// host tools share the Patching kind, the script setting, the probe and the menus, and differ
    /// in upgrade mode, page text and Parallel. Only esxi sets SharePattern and ShareProof: the
    /// vCenter account prompt, and the "Connected to vCenter" line that proves the connection. The
    /// vcu and rules tools set no Answers or Menus, so both stay empty.
    /// </summary>
    public static readonly ToolDef[] All =
    [
        new()
        {
            // The vcu entry is the only one with the vcstage probe. Its VcUpgrade kind gives the
            // row label "vCenters" and selects VcUpgradeScript in ScriptFor.
            Id = "vcu", Name = "vCenter upgrade", Group = "Step 1 · vCenter",
            Kind = ToolKind.VcUpgrade, ScriptSetting = nameof(Settings.VcUpgradeScript),
            ProbesJson = "[{\"fn\":\"Set-NodeStage\",\"kind\":\"vcstage\",\"vars\":[\"Node.Name\",\"Stage\",\"Detail\",\"Percent\"]}]",
            Blurb = "Patch every vCenter of an Enhanced Linked Mode group from an ISO on a datastore, one per round, with an offline"
                + " snapshot of the whole group before each round and health, service and replication checks before and after.",
            Steps = ["Waiting", "Group snapshot", "Installing", "Rebooting", "Post checks", "Upgraded"],
            Changes = "Each round shuts down EVERY vCenter in the group together for an offline snapshot (the SSO domain is down"
                + " meanwhile), then patches that round's vCenter and reboots it. With two or more vCenters, and the approval password,"
                + " the group snapshot can be taken once at the start instead. SSH is turned on for the run and off at the end. A dry run"
                + " changes nothing but SSH, on for the checks and off again.",
        },
        new()
        {
            Id = "image", Name = "Cluster image", Group = "Step 2 · vSphere Lifecycle Manager",
            Kind = ToolKind.ClusterImage, ScriptSetting = nameof(Settings.ClusterImageScript),
            Blurb = "Upload an ESXi image or pick one already in the depot, and set it as each cluster's desired image. No host is touched"
                + " and nothing restarts.",
            Steps = ["Waiting", "Read", "Draft", "Validated", "Committed"],
            Changes = "Each picked cluster's desired vLCM image. Hosts are not remediated, so the clusters show as non-compliant afterwards.",
            Answers =
            [
                new(R(@"^Choose 1, 2 or 3$"),
                    m => !m.RecentHeading("--- vCenters ---") ? null : m.Choices.VCenters.Count > 1 ? "2" : m.Choices.VCenters.Count == 1 ? "1" : null,
                    "the vCenters you entered", (m, _) => m.Choices.VCenters.Count > 1 ? $"SET FOR YOU: the {m.Choices.VCenters.Count} vCenters you entered." : ""),
                new(R(@"^vCenter FQDN$"),
                    m => m.Choices.VCenters.FirstOrDefault(),
                    "the vCenter you entered", (_, a) => "SET FOR YOU: vCenter " + a + ", as you entered it."),
                new(R(@"^\s*\[(\d+)\] vCenter$"),
                    m => m.NextListedVCenter(),
                    "the vCenters you entered", (_, a) => a.Length > 0 ? "SET FOR YOU: vCenter " + a + ", as you entered it." : ""),
            ],
            Menus = [R(@"^--- vCenters ---\s*$"), R(@"^Enter each vCenter, blank line when done:\s*$")],
        },
        new()
        {
            Id = "rules", Name = "Autodeploy rules", Group = "Step 3 · Autodeploy",
            Kind = ToolKind.AutoDeploy, ScriptSetting = nameof(Settings.AutoDeployRuleScript),
            Blurb = "Point Autodeploy rules at a new ESXi image profile. Preview first; each rule is checked before the next. No host restarts.",
            Steps = ["Read", "Changing", "On the image"],
            Changes = "Each rule gets a new active revision naming the image; the old revision stays, inactive. Nothing restarts, enters"
                + " Maintenance mode or is remediated.",
        },
        new()
        {
            Id = "esxi", Name = "Autodeploy ESXi Patching", Group = "Step 4 · Hosts",
            Kind = ToolKind.Patching, ScriptSetting = nameof(Settings.AutoDeployScript),
            ProbesJson = SummaryProbe,
            Blurb = "For each cluster: set its hosts' Autodeploy image association, then restart each host onto that image, a few at a time,"
                + " with a host profile check before it goes back into service.",
            Steps = ["Waiting", "Maintenance mode", "Restarting", "Back, settling", "Host profile check", "Back in service"],
            Changes = "Host association: each host's Autodeploy image association is set; nothing restarts. Restart: hosts go into Maintenance"
                + " mode and restart onto the new image, and Aria hardware alerts are suppressed for the cluster while it runs.",
            Answers = PatchingAnswers("1"),
            Menus = PatchingMenus(),
            Parallel = true,
            SharePattern = @"^vCenter account for ",
            ShareProof = @"^Connected to vCenter\b",
        },
        new()
        {
            Id = "fw", Name = "UCS firmware", Group = "Step 5 · UCS / Intersight",
            Kind = ToolKind.Patching, ScriptSetting = nameof(Settings.AutoDeployScript),
            ProbesJson = SummaryProbe,
            Blurb = "Upgrade the blade firmware under a cluster through Intersight or UCS Manager, a few hosts at a time, with a host profile"
                + " check before each goes back into service.",
            Steps = ["Waiting", "Maintenance mode", "Firmware and restart", "Back, settling", "Host profile check", "Back in service"],
            Changes = "Hosts go into Maintenance mode, staged firmware is accepted and the blades restart. Aria hardware alerts are"
                + " suppressed for the cluster while it runs.",
            Answers = PatchingAnswers("2"),
            Menus = PatchingMenus(),
        },
    ];
}
