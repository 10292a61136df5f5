namespace Dordatra.Model;

/// <summary>One line of the run's log: when, what, and its kind.</summary>
public sealed record LogLine(string At, string Text, string Kind);

/// <summary>
/// One host of a cluster's run, as the Run tab shows it. State drives the tile colour
/// (wait, work, done, bad, ask); the dots above it are the script's steps, so a host
/// still moving reads as filling in rather than as a stopped window.
/// </summary>
public sealed class TileVm : Observable
{
    private int step;
    private bool attention;
    private bool isOut;

    /// <summary>The tile's name.</summary>
    public string Name { get; }

    /// <summary>
    /// Group is set through its field here, so building a tile raises no change.
    /// </summary>
    public TileVm(string name, string group)
    {
        Name = name;
        this.group = group;
    }

    public string Group
    {
        get => group;
        set => Set(ref group, value);
    }

    public string State
    {
        get => state;
        set => Set(ref state, value);
    }

    public string Status
    {
        get => status;
        set => Set(ref status, value);
    }

    /// <summary>A line of detail under the host's tile; "" shows nothing.</summary>
    public string Detail
    {
        get => detail;
        set => Set(ref detail, value);
    }

    /// <summary>A time stamp shown on the tile. Empty until set.</summary>
    public string Stamp
    {
        get => stamp;
        set => Set(ref stamp, value);
    }

    /// <summary>The script's step this host has entered (0 = not yet); drawn as dots.</summary>
    public int Step
    {
        get => step;
        set
        {
            // Marks is derived from Step, so it is raised again only when Step really changed.
            if (Set(ref step, value)) Raise(nameof(Marks));
        }
    }

    /// <summary>The dots, in order: done up to Step, the state's colour on the next one.</summary>
    public IEnumerable<string> Marks => Enumerable.Range(1, Steps).Select(i =>
        State == "done" || i <= Step ? "d"
        : i == Step + 1 ? State switch { "work" => "a", "ask" => "q", "bad" => "x", _ => "" }
        : "");

    /// <summary>How many step dots the tile draws.</summary>
    public int Steps { get; set; } = 5;

    /// <summary>Needs attention: the Details button lights red; everything else keeps its work.</summary>
    public bool Attention
    {
        get => attention;
        set => Set(ref attention, value);
    }

    /// <summary>Left out of service, in Maintenance mode.</summary>
    public bool Out
    {
        get => isOut;
        set => Set(ref isOut, value);
    }

    /// <summary>Back in service at the end of the run: a host that finished well and is not out of Maintenance.</summary>
    public bool BackInService => State == "done" && !Out;

    protected override void Changed(string name)
    {
        // State also colours the next dot, so Marks is raised with it.
        if (name == nameof(State)) Raise(nameof(Marks));
    }

    private string group = "";
    /// <summary>
    /// A new tile starts waiting, with no dot done.
    /// </summary>
    private string state = "wait";
    private string status = "Waiting its turn";
    private string detail = "";
    private string stamp = "";

    /// <summary>The rollback-reconnect line on the host's tile; "" when the watch has not touched it.</summary>
    public string Recon
    {
        get => recon;
        set => Set(ref recon, value);
    }

    /// <summary>The tool could not reconnect this host; it waits on a person.</summary>
    public bool ReconByHand { get; set; }

    /// <summary>The note to the person this host's run carries; the host's tile and the Details list show it.</summary>
    public string Note
    {
        get => note;
        set => Set(ref note, value);
    }

    private string recon = "";
    private string note = "";
}

/// <summary>One answer the script asked for, named in words the person reads instead of shown the way the script expects it typed.</summary>
public sealed record Choice(string Answer, string Label, string Hint);

/// <summary>One row of a pick list: the name, its Datacenter, its vCenter, and whether it is picked.</summary>
public sealed class PickRow : Observable
{
    /// <summary>
    /// Set once when the row is made. Only Picked raises a change.
    /// </summary>
    public int Index { get; init; }
    public string Name { get; init; } = "";
    public string Datacenter { get; init; } = "";
    public string VCenter { get; init; } = "";
    /// <summary>"bought 04.2022" or "" - extra words shown with the row.</summary>
    public string Info { get; init; } = "";

    public bool Picked
    {
        get => picked;
        set => Set(ref picked, value);
    }

    private bool picked;
}
