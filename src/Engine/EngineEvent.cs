using System.Text;
using System.Text.Json;

namespace Dordatra.Engine;

/// <summary>
/// One @@EVENT line from the engine, minus the framing.
/// </summary>
public sealed class EngineEvent
{
    public string T { get; }
    public string At { get; }
    public JsonElement Raw { get; }

    /// <summary>
    /// Raw is only usable while the JsonDocument it came from is not disposed.
    /// </summary>
    public EngineEvent(JsonElement e)
    {
        Raw = e;
        // ToString() so a number-valued field still reads as a string.
        T = Str("t");
        At = Str("at");
    }

    /// <summary>
    /// A string comes back as is, a missing field or null gives "", and the number 3 gives "3".
    /// </summary>
    public string Str(string name)
        => Raw.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Undefined || v.ValueKind == JsonValueKind.Null ? "" : v.ToString()
            : "";

    public bool Bool(string name)
        => Raw.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Missing, non-number or non-integer values such as 2.5 give the fallback.
    /// </summary>
    public int Int(string name, int fallback = 0)
        => Raw.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : fallback;
}
