using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>One tracked process in the UI catalog.</summary>
public sealed record ProcessCatalogItem(
    ProcessSnapshot Process,
    HostScopeTarget Scope,
    string Executable,
    ExecutionPolicy Policy,
    ProcessExit? Exit = null,
    string? Diagnostic = null);

/// <summary>The revisioned process list the Resources page renders.</summary>
public sealed record ProcessCatalogSnapshot(long Revision, IReadOnlyList<ProcessCatalogItem> Processes);

/// <summary>A catalog change. Carries the snapshot, not a delta, so a late subscriber resyncs from
/// <c>Snapshot</c> alone.</summary>
public sealed record ProcessCatalogChanged(BackgroundResourceChange Kind, Guid ProcessId, ProcessCatalogSnapshot Snapshot);
