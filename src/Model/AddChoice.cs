using Dordatra.Engine;

namespace Dordatra.Model;

/// <summary>A cluster offered for adding: its work unit, its name and
/// a detail line.</summary>
public sealed record AddChoice(WorkUnit Unit, string Name, string Detail)
{
}
