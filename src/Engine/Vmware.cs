namespace Dordatra.Engine;

/// <summary>One VM reduced to what the checker asked for: the managed-object key it
/// shows in the list, the VM name, and what its DrsAutomationLevel actually is.</summary>
public sealed record DrsVm(string Key, string Name, string Was, string Token)
{
    /// <summary>The value Was in words.</summary>
    public string WasWords => Was.ToLowerInvariant() switch {
        "disabled" => "Disabled",
        "manual" => "Manual",
        "partiallyautomated" => "Partially automated",
        _ when Was.Length > 0 => Was,
        _ => "unknown",
    };
}

/// <summary>One DRS rule on the cluster: its key, its name and its kind in the script's words
/// ("keep together", "keep apart", "VMs to hosts").</summary>
public sealed record DrsRule(int Key, string Name, string Kind);

/// <summary>
/// The outcome of finding rules and setting their automation level.
/// </summary>
public sealed record DrsResult(
    bool       Ok,
    bool       Enabled,
    string     Level,
    bool       Changed,
    string     Was,
    string     Error)
{
    /// <summary>
    /// A failure reports a disabled cluster with an empty level, so Automatic is false and
    /// Words(Level) gives "unknown".
    /// </summary>
    public static DrsResult Fail(string error) => new(false, false, "", false, "", error);
    /// <summary>
    /// A cluster counts as automatic only when it is enabled and its level is fully automated, so a
    /// disabled cluster left at that level still reads false. Case is ignored, so "FullyAutomated"
    /// also matches.
    /// </summary>
    public bool Automatic => Enabled && Level.Equals("fullyAutomated", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the given level is the fully automated one.</summary>
    public static bool Full(string level) => level.Equals("fullyAutomated", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An unrecognised non-empty level is shown exactly as given, and an empty one as "unknown".
    /// </summary>
    public static string Words(string level) => level.ToLowerInvariant() switch {
        "manual" => "Manual",
        "partiallyautomated" => "Partially automated",
        "fullyautomated" => "Fully automated",
        _ when level.Length > 0 => level,
        _ => "unknown",
    };

    /// <summary>One automation rule as it is configured on the cluster.</summary>
    public IReadOnlyList<DrsRule> Rules { get; init; } = [];

    /// <summary>
    /// Rules that were wanted but were not found.
    /// </summary>
    public IReadOnlyList<int> Missing { get; init; } = [];

    /// <summary>How many of the matched rules were already off.</summary>
    public int AlreadyOff { get; init; }

    /// <summary>Which VMs were found in the inventory.</summary>
    public IReadOnlyList<DrsVm> Vms { get; init; } = [];

    /// <summary>VMs wanted but not found.</summary>
    public IReadOnlyList<string> MissingVms { get; init; } = [];

    /// <summary>The state after the change. Null when nothing was written.</summary>
    public (bool Level, IReadOnlyList<int> Rules, IReadOnlyList<string> Vms)? StillLeft { get; init; }
}
