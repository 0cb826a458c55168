/*
 * Immutable records describing remote agent payloads: a saved rule's hash, an optional project
 * scope, and a tree of tool sources whose groups carry actions, instances, summary facts and
 * detail sections.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteRuleSaved(string Hash);
public sealed record RemoteProjectScope(Guid? ProjectId);

/// <summary>
/// Record equality compares these list members by reference, so equal contents in distinct lists do
/// not make two records equal.
/// </summary>
public sealed record RemoteToolSources(IReadOnlyList<RemoteToolSource> Sources);

public sealed record RemoteToolSource(
    string PluginId,
    string SourceId,
    string PluginName,
    string SourceName,
    string ManagedInPage,
    IReadOnlyList<RemoteToolSourceGroup> Groups,
    IReadOnlyList<RemoteToolSourceInstance> Instances,
    IReadOnlyList<string> RemovedLogKeys);

/// <summary>
/// Enabled is nullable, so it can also be left unset.
/// </summary>
public sealed record RemoteToolSourceGroup(
    string ControlKey,
    string Name,
    string Status,
    int Owners,
    bool? Enabled,
    IReadOnlyList<RemoteToolSourceAction> Actions,
    IReadOnlyList<RemoteToolSourceInstance> Instances,
    string Tone,
    IReadOnlyList<RemoteToolSourceFact> Summary,
    IReadOnlyList<RemoteToolSourceSection> Details);
