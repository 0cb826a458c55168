/*
 * Exposes one process's output as its availability, notifications when that availability changes,
 * and cursor-based reads.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>The output of one process.</summary>
public interface IProcessOutput
{
    Task<BackgroundOutputAvailability> GetAvailabilityAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Each callback receives the new availability, so a subscriber need not call
    /// GetAvailabilityAsync again.
    /// </summary>
    ValueTask<IChangeSubscription> SubscribeAsync(
        Func<BackgroundOutputAvailability, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default);

    Task<BackgroundOutputRead> ReadAsync(string? cursor = null, CancellationToken cancellationToken = default);
}
