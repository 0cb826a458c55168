using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>A window of log lines for the UI log pane.</summary>
/// <param name="Lines">Captured lines at or after the requested sequence.</param>
/// <param name="NextSequence">Sequence to request on the next tail poll.</param>
/// <param name="EvictedBefore">Sequences strictly less than this were evicted from the ring.</param>
public sealed record ToolSourceLogPage(
    ImmutableArray<ToolSourceLogLine> Lines,
    long NextSequence,
    long EvictedBefore)
{
    /// <summary>An empty page that starts at sequence 1.</summary>
    public static readonly ToolSourceLogPage Empty = new(
        System.Collections.Immutable.ImmutableArray<ToolSourceLogLine>.Empty,
        1,
        0);
}
