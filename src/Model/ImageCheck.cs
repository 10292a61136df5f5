using System.Text.RegularExpressions;
using Dordatra.Engine;

namespace Dordatra.Model;

/// <summary>One host's image as the after-run read saw it.</summary>
public sealed record HostImage(string Host, string Image, bool Asked, bool OnTarget);

/// <summary>
/// After a cluster's run ends, the hosts are read from the vCenter again and each is
/// checked against the target image: the image the person picked, or for Restart only
/// the one the cluster's Autodeploy rule names.
/// </summary>
public static class ImageCheck
{
    public const string OffTarget = "not on the target image";
    private const string Lead = "Needs attention: ";

    public const string RowOn = "When a cluster's run ends, its hosts are read from the vCenter again and each is checked against the target image: the image you picked or, for Restart only, the one the cluster's Autodeploy rule names. A host on it is not flagged; one that is not is flagged with both names. The tree here is brought up to date from the same read.";
    public const string RowOff = "Switched off in toolkit.json (\"HostImageCheck\": false). Only the script's own closing check is shown; it compares with the image the cluster's Autodeploy rule names.";

    /// <summary>What counts as on target. A rule naming no image falls back to the picked one.</summary>
    public static string Target(bool associate, string picked, string ruleImage) =>
        associate ? picked.Trim() : (ruleImage.Trim().Length > 0 ? ruleImage.Trim() : picked.Trim());

    /// <summary>
    /// A blank first name never matches, so two empty names are not "the same".
    /// </summary>
    public static bool Same(string a, string b) => a.Trim().Length > 0 && a.Trim().Equals(b.Trim(), StringComparison.OrdinalIgnoreCase);

    // A leading "(updated)" mark on an image name, dropped before names are compared.
    private static readonly Regex UpdatedRx = new(@"^\s*\(updated\)\s*", RegexOptions.IgnoreCase);
    // An ESXi build number inside an image name: six digits or more, standing alone.
    private static readonly Regex BuildInNameRx = new(@"(?<!\d)(\d{6,})(?!\d)");
    // The build number in the host's own detail ("Build 24459487").
    private static readonly Regex HostBuildRx = new(@"\bbuild\s+(\d{5,})", RegexOptions.IgnoreCase);

    /// <summary>The image's name without a leading "(updated)".</summary>
    public static string Plain(string image) => UpdatedRx.Replace(image ?? "", "").Trim();

    /// <summary>The ESXi build number a name carries, or "" when it carries none.</summary>
    public static string BuildOfImage(string image) => BuildInNameRx.Match(image ?? "").Value;

    /// <summary>The build the host says it runs, or "" when its detail names none.</summary>
    public static string BuildOfHost(string detail) => HostBuildRx.Match(detail ?? "").Groups[1].Value;

    /// <summary>
    /// Which test a host passed: "image" when its image has the target's name, "build" when
    /// it runs the build number the target's name carries, or "" when it passed neither.
    /// </summary>
    public static string OnTargetBy(string hostImage, string hostDetail, string target)
    {
        // With no target name, no host passes either test.
        if (Plain(target).Length == 0) return "";
        if (Same(Plain(hostImage), Plain(target))) return "image";
        var want = BuildOfImage(target);
        var run = BuildOfHost(hostDetail);
        // Both builds must be present, so a target and a host that both lack one do not pass.
        return want.Length > 0 && run.Length > 0 && want == run ? "build" : "";
    }

    /// <summary>On the target image by either test.</summary>
    public static bool OnTarget(string hostImage, string hostDetail, string target) =>
        OnTargetBy(hostImage, hostDetail, target).Length > 0;

    /// <summary>
    /// Every host row a read left for a cluster, and the image the check measures against.
    /// An empty target means neither the rule nor the person named an image.
    /// </summary>
    public static (string Target, string Rule, List<HostImage> Hosts) Judge(IReadOnlyList<LookupRow> rows, WorkUnit unit, bool associate, string picked)
    {
        // The cluster must match. A blank vCenter or Datacenter on either the unit or the row
        // matches any value.
        var ours = rows.Where(r => r.Cluster.Equals(unit.Cluster, StringComparison.OrdinalIgnoreCase)
            && (unit.VCenter.Length == 0 || r.Server.Length == 0 || r.Server.Equals(unit.VCenter, StringComparison.OrdinalIgnoreCase))
            && (unit.Datacenter.Length == 0 || r.Datacenter.Length == 0 || r.Datacenter.Equals(unit.Datacenter, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // The first non-blank rule image among the cluster's rows stands for the whole cluster.
        var rule = ours.Select(r => r.RuleImage).FirstOrDefault(x => x.Length > 0) ?? "";
        var target = Target(associate, picked, rule);
        // Rows with no host name are not hosts and are dropped.
        var hosts = ours.Where(r => r.Name.Length > 0).Select(r =>
        {
            // A host with no image name shows its build number instead.
            var image = r.Image.Length > 0 ? r.Image
                : BuildOfHost(r.Detail).Length > 0 ? $"ESXi build {BuildOfHost(r.Detail)}" : "";
            var on = OnTarget(r.Image, r.Detail, target);
            // Asked is false only when the row had no image name and the host is off target. A
            // build-only label alone does not make it true.
            return new HostImage(r.Name, image, r.Image.Length > 0 || on, on);
        }).ToList();
        return (target, rule, hosts);
    }

    /// <summary>
    /// A host the image check no longer flags drops the off-target words from its tile:
    /// any other reason stays flagged, a host left in Maintenance mode keeps its attention,
    /// and one back in service keeps attention only for a note or a reconnect by hand.
    /// Reports whether the tile changed.
    /// </summary>
    public static bool ClearOffTarget(TileVm t)
    {
        // Only a status that begins exactly with the off-target lead is touched. Anything else
        // reports no change.
        if (!t.Status.StartsWith(Lead + OffTarget, StringComparison.Ordinal)) return false;
        // "Needs attention: not on the target image; no note" leaves "no note", giving "Needs
        // attention: no note".
        var rest = t.Status[(Lead + OffTarget).Length..].TrimStart(';', ' ');
        if (rest.Length > 0)
        {
            t.Status = Lead + rest;
            return true;
        }
        if (t.Out)
        {
            t.Status = "Left in Maintenance mode (setting)";
            t.Attention = true;
        }
        else
        {
            t.Status = "Back in service";
            // Once back in service, attention stays only for a note or a host waiting on a
            // reconnect by hand.
            t.Attention = t.Note.Length > 0 || t.ReconByHand;
        }
        return true;
    }
}
