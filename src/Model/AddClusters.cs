using System.Linq;
using Dordatra.Engine;

namespace Dordatra.Model;

// Works out which clusters from a lookup can still be added to the run. It is a pure function, so the answer is settled before the Add dialog opens.
public static class AddClusters
{
    // Groups the lookup rows by server, datacenter and cluster. Clusters already in the run, clusters with no hosts, and clusters where every host is already on the target image are counted aside. The rest become choices, and the notes explain what was not listed.
    // `inRun` tells whether a cluster is already in this run. `associate` and `image` decide the target image together with the rule's own image.
    public static (System.Collections.Generic.List<AddChoice> Choices, System.Collections.Generic.List<string> Notes) FromTree(System.Collections.Generic.IReadOnlyList<LookupRow> rows, System.Func<string, string, string, bool> inRun, bool associate, string image) {
        var found = new System.Collections.Generic.List<(WorkUnit Unit, string Line)>();
        int inNow = 0, settled = 0, empty = 0;
        // Trimmed once so the target comparisons below see the image without surrounding spaces.
        image = image.Trim();
        foreach (var c in rows.GroupBy(r => (r.Server, r.Datacenter, r.Cluster))) {
            if (c.Key.Cluster.Length == 0) {
                continue; // the clusterless pseudo-unit has nothing to add to.
            }
            // Already in this run: left alone.
            if (inRun(c.Key.Server, c.Key.Datacenter, c.Key.Cluster)) {
                inNow++;
                continue;
            }
            // Rows with an empty name are not hosts, so a cluster with only such rows counts as
            // empty.
            var hosts = c.Where(r => r.Name.Length > 0).ToList();
            if (hosts.Count == 0) {
                empty++;
                continue;
            }
            // The first non-empty rule image in the group wins. With none, an empty string is
            // passed on.
            var ruleImage = c.Select(r => r.RuleImage).FirstOrDefault(x => x.Length > 0) ?? "";
            var target = ImageCheck.Target(associate, image, ruleImage);
            var missingHosts = hosts.Where(h => !ImageCheck.OnTarget(h.Image, h.Detail, target)).ToList();
            // Every host already on the target: nothing to add, counted aside.
            if (missingHosts.Count == 0) {
                settled++;
                continue;
            }
            // When every host is missing, the unit gets an empty host list and its line says whole
            // cluster.
            var taken = hosts.Count == missingHosts.Count;
            // For example, 5 hosts with 3 missing reads "3 of 5 hosts: the other 2 are already on
            // X and are left alone".
            var n = taken ? $"whole cluster, {Ib(hosts.Count)}" : $"{missingHosts.Count} of {Ib(hosts.Count)}: the other {hosts.Count - missingHosts.Count} {(hosts.Count - missingHosts.Count == 1 ? "is" : "are")} already on {target} and {(hosts.Count - missingHosts.Count == 1 ? "is" : "are")} left alone";
            var img = !associate && ruleImage.Length > 0 ? $"  ·  rule image {ruleImage}" : "";
            found.Add((new WorkUnit(c.Key.Server, c.Key.Datacenter, c.Key.Cluster, taken ? new System.Collections.Generic.List<string>() : missingHosts.Select(h => h.Name).ToList(), hosts.Count) { Expect = missingHosts.Where(h => WorkUnit.Takes(h.State)).Select(h => h.Name).ToList() }, $"{c.Key.Datacenter}  ·  {c.Key.Server}  ·  {n}{img}"));
        }
        // A cluster name found more than once gets " @ " and its VCenter, so two "prod" become
        // "prod @ a" and "prod @ b". That match is case-sensitive, but the sort is not.
        var choices = found.Select(f => new AddChoice(f.Unit, found.Count(x => x.Unit.Cluster == f.Unit.Cluster) > 1 ? $"{f.Unit.Cluster} @ {f.Unit.VCenter}" : f.Unit.Cluster, f.Line)).OrderBy(c => c.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
        // Why the rest were not listed.
        var notes = new System.Collections.Generic.List<string>();
        // Zero counts are dropped. Clusterless groups are counted nowhere.
        var parts = new[] { inNow > 0 ? $"{inNow} already in this run" : "", settled > 0 ? $"{settled} with every host already on its image" : "", empty > 0 ? $"{empty} with no hosts" : "" }.Where(x => x.Length > 0).ToList();
        if (parts.Count > 0) {
            notes.Add($"Not listed: {string.Join(", ", parts)}.");
        }
        return (choices, notes);
    }

    internal static string Ib(int n) => n == 1 ? "1 host" : $"{n} hosts";
}
