using System;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.LocalServices;

/// <summary>
/// Provides the generic service process lifetime.
/// </summary>
public interface IServiceOwner : IAsyncDisposable
{
    /// <summary>
    /// Gets the current-epoch identifier.
    /// </summary>
    Guid Epoch { get; }

    /// <summary>
    /// Gets the service-owned physical store.
    /// </summary>
    string StorePath { get; }

    /// <summary>
    /// Gets the service-owned save-staging root.
    /// </summary>
    string StagingPath { get; }

    /// <summary>
    /// Gets the durable startup identity for one-time recovery or replacement.
    /// </summary>
    ServiceStartupState StartupState { get; }

    /// <summary>
    /// Clears durable startup identity after one-time recovery or replacement.
    /// </summary>
    /// <param name="id">The service instance identifier.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task ClearStartupStateAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the durable save state, or <see langword="null"/> when none is published.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The state bytes, or <see langword="null"/>.</returns>
    Task<ReadOnlyMemory<byte>?> ReadStoreStateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes a state blob.
    /// </summary>
    /// <param name="state">The state bytes to publish.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task PublishStoreStateAsync(ReadOnlyMemory<byte> state, CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes identity and begins accepting peers.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task PublishAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Accepts one peer.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The accepted peer.</returns>
    Task<ServicePeer> AcceptAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Completes the service lifetime.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task CompleteAsync(CancellationToken cancellationToken = default);
}
