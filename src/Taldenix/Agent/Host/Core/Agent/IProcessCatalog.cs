/*
 * Exposes the host's processes as a snapshot, a change subscription, and per-process output,
 * terminal and stop calls, each keyed by the Guid process id.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>The catalog of processes the host runs.</summary>
public interface IProcessCatalog
{
    Task<ProcessCatalogSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The returned IChangeSubscription can be disposed, or awaited until its closed callbacks
    /// drain.
    /// </summary>
    ValueTask<IChangeSubscription> SubscribeAsync(
        Func<ProcessCatalogChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default);

    Task<IProcessOutput> GetOutputAsync(Guid processId, CancellationToken cancellationToken = default);

    Task<IPseudoTerminal> GetTerminalAsync(Guid processId, CancellationToken cancellationToken = default);

    Task<BackgroundStopResult> StopAsync(Guid processId, CancellationToken cancellationToken = default);
}
