using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// Snapshot of a tool-source log for rendering in a side panel. Wire-shaped
/// only - no Avalonia, no tool-source domain references.
/// </summary>
public sealed record ToolSourceLogView(
    IReadOnlyList<ToolSourceLogLineView> Lines,
    long NextSequence,
    long EvictedBefore);

/// <summary>
/// One log line paired with its sequence number, so a panel can order lines and tell which fall
/// before EvictedBefore.
/// </summary>
public sealed record ToolSourceLogLineView(
    long Sequence,
    ToolSourceLogEntry Entry);
