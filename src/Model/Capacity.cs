using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Dordatra.Engine;

namespace Dordatra.Model;

/// <summary>
/// Judges whether a cluster has the room to give up a host, from the figures the host lookup
/// already holds and the capacity rule read from the script's own text.
/// </summary>
public static class Capacity
{
    /// <summary>The heading shown above the clusters judged short of resources.</summary>
    public const string Heading = "SHORT OF RESOURCES";

    /// <summary>
    /// The script's capacity numbers: the safety buffer, and the CPU and memory headroom
    /// percents to keep after a batch.
    /// </summary>
    public sealed record Rule(double Buffer, double CpuHeadroom, double MemHeadroom)
    {
        public static readonly Rule Shipped = new(0.85, 10, 10);
        /// <summary>The share of the totals the rule allows to be in use, as a floored percent.</summary>
        public int CpuAllowed => (int)Math.Floor(Buffer * (1 - CpuHeadroom / 100) * 100 + 1e-4);
        /// <summary>
        /// The 1e-4 nudge keeps a product that should be whole from flooring one below it through
        /// rounding error. For the shipped rule, 0.85 × 0.9 × 100 is 76.5, which floors to 76 for
        /// both CPU and memory.
        /// </summary>
        public int MemAllowed => (int)Math.Floor(Buffer * (1 - MemHeadroom / 100) * 100 + 1e-4);
    }

    /// <summary>What the judgement found: the clusters short of resources, those not judged, and how many are fine.</summary>
    public sealed record Found(List<string> Short, List<string> NotJudged, int Fine);

    /// <summary>
    /// Only unsigned plain decimals match at the start of a line. A negative figure, an exponent or
    /// a line that does not start with the assignment leaves the shipped figure.
    /// </summary>
    static readonly Regex BufferRx = new(@"^[ \t]*\$ResourceSafetyBuffer[ \t]*=[ \t]*([0-9]+(?:\.[0-9]+)?)", RegexOptions.Multiline);
    static readonly Regex CpuRx = new(@"^[ \t]*\$MinimumCpuHeadroomPercentAfterBatch[ \t]*=[ \t]*([0-9]+(?:\.[0-9]+)?)", RegexOptions.Multiline);
    static readonly Regex MemRx = new(@"^[ \t]*\$MinimumMemoryHeadroomPercentAfterBatch[ \t]*=[ \t]*([0-9]+(?:\.[0-9]+)?)", RegexOptions.Multiline);

    /// <summary>
    /// The rule as set in the script's text. A figure the script does not set falls back to the
    /// shipped one; a buffer outside (0, 1] or a headroom outside [0, 100) gives the shipped rule
    /// whole, as does a script that cannot be read.
    /// </summary>
    public static Rule FromScript(string path)
    {
        // Only read and access failures give the shipped rule; any other exception reaches the
        // caller.
        try
        {
            var text = File.ReadAllText(path);
            // Only the first assignment in the text counts. Invariant culture reads a dot as the
            // decimal point whatever the machine's locale is.
            double Read(Regex rx, double shipped) =>
                rx.Match(text) is { Success: true } m && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : shipped;
            var rule = new Rule(
                Read(BufferRx, Rule.Shipped.Buffer),
                Read(CpuRx, Rule.Shipped.CpuHeadroom),
                Read(MemRx, Rule.Shipped.MemHeadroom));
            // One figure out of range discards the whole rule, and the script's other figures are
            // not kept.
            return rule.Buffer is > 0 and <= 1 && rule.CpuHeadroom is >= 0 and < 100 && rule.MemHeadroom is >= 0 and < 100
                ? rule
                : Rule.Shipped;
        }
        catch (IOException) { return Rule.Shipped; }
        catch (UnauthorizedAccessException) { return Rule.Shipped; }
    }

    /// <summary>
    /// What a cluster judged short means for the run, by mode; a dry run says first that no host is taken.
    /// </summary>
    public static string Means(bool oneAtATime, bool live = true) =>
        (live ? "" : "This is a dry run, so no host is taken. In a live run: ")
        + (oneAtATime
            ? "One at a time takes a host all the same: the script does not hold a host back for capacity in this mode (it warns again as it takes each one). If vCenter cannot move a host's VMs off, that host does not reach Maintenance mode; the script waits for it up to its own time limit and then stops that cluster."
            : "In Auto the script judges this itself from live figures at the time, and may stop such a cluster rather than take a host that is in service. One at a time takes one host whatever the headroom.");

    /// <summary>
    /// Judges one cluster's connected hosts: with its largest host out, the rest must carry the
    /// CPU and memory in use within the rule's share of their totals. Not judged when no host is
    /// connected or a connected host has no figures.
    /// </summary>
    public static (bool Judged, string Means) Short(IReadOnlyList<LookupRow> hosts, Rule rule)
    {
        // Rows with an empty name are left out even when they report Connected.
        var connected = hosts.Where(h => h.Name.Length > 0 && h.State.Equals("Connected", StringComparison.OrdinalIgnoreCase)).ToList();
        if (connected.Count == 0) return (false, "");
        // A connected host with no figures stops the judgement, because summing without it would
        // understate the totals.
        if (connected.Any(h => h.CpuTotal <= 0 || h.MemTotal <= 0)) return (false, "");
        // One host in service means its VMs have nowhere to go at all.
        if (connected.Count == 1) return (true, "only one of its hosts is in service, so that host's VMs have nowhere to go");
        // The largest host is taken out as the worst case, so the spare room holds whichever host
        // goes. With hosts of 100, 100 and 200 CPU, 200 is left; 160 in use exceeds 200 × 0.85 ×
        // 0.9 = 153, so the cluster is short at 80%.
        var cpuFree = connected.Sum(h => h.CpuTotal) - connected.Max(h => h.CpuTotal);
        var memFree = connected.Sum(h => h.MemTotal) - connected.Max(h => h.MemTotal);
        var cpuUsed = connected.Sum(h => h.CpuUsed);
        var memUsed = connected.Sum(h => h.MemUsed);
        // The test uses the exact product and not the floored percent that the message shows.
        var cpuShort = cpuUsed > cpuFree * rule.Buffer * (1 - rule.CpuHeadroom / 100);
        var memShort = memUsed > memFree * rule.Buffer * (1 - rule.MemHeadroom / 100);
        // An empty text with Judged true is how Findings tells a fine cluster from a short one.
        if (!cpuShort && !memShort) return (true, "");
        string Pct(double used, double left) => left > 0 ? Math.Round(used / left * 100).ToString("0", CultureInfo.InvariantCulture) + "%" : "more than 100%";
        var others = connected.Count - 1;
        var who = others == 1 ? "the one other host in service" : $"the other {others} hosts in service";
        var its = others == 1 ? "its" : "their";
        var what = rule.MemAllowed == rule.CpuAllowed ? $"{rule.MemAllowed}%" : $"{rule.MemAllowed}% of memory and {rule.CpuAllowed}% of CPU";
        return (true, $"with its largest host out, {who} would be at {Pct(memUsed, memFree)} of {its} memory and {Pct(cpuUsed, cpuFree)} of {its} CPU, and the script's capacity rule allows {what}");
    }

    /// <summary>
    /// Judges each work unit's cluster from the lookup rows that belong to it, matched by
    /// cluster and, where the unit names them, by vCenter and datacenter.
    /// </summary>
    public static Found Findings(IReadOnlyList<LookupRow> rows, IEnumerable<WorkUnit> units, Rule rule)
    {
        var found = new Found(new(), new(), 0);
        int fine = 0;
        foreach (var u in units)
        {
            // A unit with no vCenter or datacenter matches rows from any of them. A unit whose
            // cluster has no rows is not judged.
            var (judged, means) = Short(rows.Where(r => r.Cluster.Equals(u.Cluster, StringComparison.OrdinalIgnoreCase)
                                                 && (u.VCenter.Length == 0 || r.Server.Equals(u.VCenter, StringComparison.OrdinalIgnoreCase))
                                                 && (u.Datacenter.Length == 0 || r.Datacenter.Equals(u.Datacenter, StringComparison.OrdinalIgnoreCase))).ToList(), rule);
            // Each unit counts on its own, so two units on the same cluster add it twice.
            if (!judged) found.NotJudged.Add(u.Cluster);
            else if (means.Length > 0) found.Short.Add($"{u.Cluster}: {means}.");
            else fine++;
        }
        // The lists are filled in place, while Fine is set here because the record's members are
        // init-only.
        return found with { Fine = fine };
    }
}

/// <summary>
/// One lane: a script run, with the pre-check run that may go in front of it, and the state
/// the window shows for it.
/// </summary>
public sealed class Lane
{
    public int No { get; init; }
    public required ScriptRun Run { get; init; }
    public required RunModel Model { get; init; }

    /// <summary>What the window names this lane as: its cluster once known, else "vCenter".</summary>
    public string Label => Cluster.Length > 0 ? Cluster : "vCenter";

    public DateTime Started { get; } = DateTime.Now;
    public string VCenter { get; set; } = "";

    public bool Replaced { get; set; }
    internal int PreLogSeen;
    public bool ExitAsked { get; set; }

    internal int LogSeen;
    public bool Final => State is "done" or "stopped" or "failed";
    public bool Cancelled { get; set; }
    public WorkUnit? Unit { get; set; }
    /// <summary>
    /// Prefers the work unit's cluster over the one the lane has learned.
    /// </summary>
    public string RealCluster => Unit?.Cluster ?? Cluster;
    public bool KnownTried { get; set; }
    internal string RootUser = "", RootBlob = "";

    /// <summary>The pre-check run in front of the batch run, where there is one.</summary>
    public ScriptRun? Pre { get; set; }
    public RunModel? PreModel { get; set; }
    public bool PreKnownTried { get; set; }

    /// <summary>The run a question belongs to: the pre-check while it is running, the batch run otherwise.</summary>
    public ScriptRun Asking => Assoc == "running" && Pre is not null ? Pre : Run;
    public bool DrsBlocks { get; set; }

    internal Task<LookupResult>? CheckTask;
    internal int FinishedSaid;
    internal Question? QuestionSeen, QuestionShown;
    internal DateTime QuestionSince;
    public bool QuestionShownFor() => QuestionShown is not null;
    public bool ConsoleForCred { get; set; }
    public string Cluster { get; set; } = "";
    public string State { get; set; } = "starting";
    public string Why { get; set; } = "";
    public string Assoc { get; set; } = "";
    internal int SummarySeen;

    // The DRS fix for this lane's cluster.
    public string Drs { get; set; } = "";
    public string DrsWas { get; set; } = "";
    public IReadOnlyList<DrsRule> DrsRules { get; set; } = Array.Empty<DrsRule>();
    public IReadOnlyList<DrsVm> DrsVms { get; set; } = Array.Empty<DrsVm>();
    public string DrsWhy { get; set; } = "";
    public string DrsLeft { get; set; } = "";
    public string DrsError { get; set; } = "";
    public string DrsNote { get; set; } = "";
    public string Check { get; set; } = "";
    public string CheckWords { get; set; } = "";
    internal Task<DrsResult>? DrsTask;
    internal CancellationTokenSource? DrsStop;
    internal bool DrsStopped;

    // The host reconnect for this lane.
    internal HostReconnect? Recon;
    internal bool RootDeclined;
    internal bool ReconTried;

    /// <summary>
    /// Asks this lane's script to exit safely, the way the window's Exit does for one script:
    /// E to a question that offers it, no cluster to a pick, or the E key at the next checkpoint
    /// when nothing is asked. False when it waits on a question with no exit choice.
    /// </summary>
    public bool RequestExit()
    {
        var model = Assoc == "running" && PreModel is not null ? PreModel : Model;
        var q = model.Question;
        if (q != null && q.Choices.Any(c => c.Answer.Equals("E", StringComparison.OrdinalIgnoreCase)) || q != null && q.Prompt.Contains("E to exit"))
        {
            Band.Type(Asking, model, "E");
            model.Answered("E (exit safely)");
        }
        else if (q?.Kind == "pick")
        {
            Band.Type(Asking, model, "");
            model.Answered("none (exit safely)");
        }
        else if (q != null)
        {
            return false;
        }
        else
        {
            try
            {
                Asking.Key('E');
                model.Pressed("E", "exit safely at the next checkpoint");
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                model.Note("Could not press the key: " + e.Message, "bad");
            }
        }
        ExitAsked = true;
        return true;
    }

    /// <summary>Stops this lane's scripts now, the pre-check and the batch run.</summary>
    public void Kill()
    {
        Pre?.Kill();
        Run.Kill();
    }
}

/// <summary>
/// One unit of work a run takes on: a whole cluster, or the named hosts of a cluster.
/// HostsInCluster is the cluster's host count where known.
/// </summary>
public sealed record WorkUnit(string VCenter, string Datacenter, string Cluster, List<string> Hosts, int HostsInCluster)
{
    /// <summary>
    /// Whether a host in this state may be taken: any state but NotResponding and Disconnected.
    /// </summary>
    public static bool Takes(string state) =>
        !state.Equals("NotResponding", StringComparison.OrdinalIgnoreCase)
        && !state.Equals("Disconnected", StringComparison.OrdinalIgnoreCase);
    public IReadOnlyList<string> Expect { get; init; } = Array.Empty<string>();
    /// <summary>An empty Hosts means the whole cluster.</summary>
    public bool Whole => Hosts.Count == 0;
    /// <summary>
    /// This gives, for example, "whole cluster, 4 hosts" or "2 of 4 hosts: a, b". A count of 0
    /// means unknown, and the wording then leaves the number out.
    /// </summary>
    public string Words => Whole
        ? (HostsInCluster > 0 ? $"whole cluster, {HostsInCluster} host{(HostsInCluster == 1 ? "" : "s")}" : "whole cluster")
        : $"{Hosts.Count} of {(HostsInCluster > 0 ? HostsInCluster.ToString() : "its")} hosts: {string.Join(", ", Hosts)}";
};
