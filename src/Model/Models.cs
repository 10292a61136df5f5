/*
 * Holds two plain data shapes: Question, which describes one prompt step with its options,
 * choices, rows and lane counters, and SummaryRow, an immutable record of seven string columns.
 */
namespace Dordatra.Model;

public sealed class Question
{
    /// <summary>
    /// Kind is "ask" when an object initializer leaves it out, and like every property here it is
    /// init-only, so it cannot change after construction.
    /// </summary>
    public string Kind { get; init; } = "ask";
    public string Prompt { get; init; } = "";
    public string Title { get; init; } = "";
    public bool FreeText { get; init; }
    public bool Multi { get; init; }
    public bool Secure { get; init; }
    public List<Choice> Choices { get; init; } = [];
    public List<PickRow> Rows { get; init; } = [];
    public string Context { get; init; } = "";
    public string Owner { get; init; } = "";

    /// <summary>Plain-text rendering of this step's prompt.</summary>
    public string Says => Asks.Plain(Prompt);

    public int LaneNo { get; init; }
    public int AlsoWaiting { get; init; }
}

public sealed record SummaryRow(string At, string Stage, string Batch, string Host, string Action, string Result, string Details);
