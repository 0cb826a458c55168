using System;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.LocalServices;

/// <summary>
/// Provides the semantic per-family installation, launch-gate, exit,
/// crash-budget, and startup-failure operations used by the client.
/// </summary>
public interface IServiceInstallation : IDisposable
{
    /// <summary>
    /// Opens the live IPC path for a running installed service.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The service peer, or <see langword="null"/> when no service is available.</returns>
    Task<ServicePeer?> TryConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Atomically admits, coalesces, or refuses a client launch attempt.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The reservation result.</returns>
    Task<ServiceLaunchReservation> TryReserveLaunchAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Pins the package chosen by the pre-launch compatibility gate.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The package pin.</returns>
    Task<ServicePackagePin> PinPreferredAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts the service process from the pinned package.
    /// </summary>
    /// <param name="pin">The package pin.</param>
    /// <param name="attemptId">The launch attempt identifier.</param>
    /// <returns>The launch observation.</returns>
    ServiceLaunchObservation Launch(ServicePackagePin pin, Guid attemptId);

    /// <summary>
    /// Records the process-exit classification for one launch attempt.
    /// </summary>
    /// <param name="attemptId">The launch attempt identifier.</param>
    /// <param name="normalExit">Whether the process exited normally.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task RecordExitAsync(Guid attemptId, bool normalExit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Resets accumulated crash-budget credits.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task ResetCrashBudgetAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the startup failure recorded for one launch attempt.
    /// </summary>
    /// <param name="attemptId">The launch attempt identifier.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The system-owned failure.</returns>
    Task<ServiceStartupFailure?> ReadStartupFailureAsync(Guid attemptId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes durable startup identity for one service instance.
    /// </summary>
    /// <param name="id">The service instance identifier.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task ClearStartupStateAsync(Guid id, CancellationToken cancellationToken = default);
}
