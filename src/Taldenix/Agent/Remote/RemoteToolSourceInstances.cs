/*
 * Immutable records for remote tool source details: tools, command actions, labeled facts grouped
 * into titled sections, and switch targets.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteToolSourceTool(
    string Id,
    string Description);

public sealed record RemoteToolSourceAction(
    string Label,
    string CommandId);

public sealed record RemoteToolSourceFact(
    string Label,
    string Value,
    string Tone);

/// <summary>
/// Record equality compares the Facts list by reference, not by its elements.
/// </summary>
public sealed record RemoteToolSourceSection(
    string Title,
    IReadOnlyList<RemoteToolSourceFact> Facts);

public sealed record RemoteToolSourceSwitchTarget(
    string PluginId,
    string SourceId,
    string SourceKey,
    string ControlKey,
    Guid ProjectId);
