using System;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.LocalServices;

/// <summary>
/// Retains exclusive inspection of an unowned sealed family store.
/// </summary>
public interface IServiceStoreInspection : IAsyncDisposable
{
    /// <summary>
    /// Gets the endpoint identity verified from the sealed store.
    /// </summary>
    Guid StoreId { get; }

    /// <summary>
    /// Gets the sealed physical store.
    /// </summary>
    string StorePath { get; }

    /// <summary>
    /// Reads the durable save state from the verified sealed store.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The sealed save state, or <see langword="null"/>.</returns>
    Task<ReadOnlyMemory<byte>?> ReadStoreStateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the verified unowned endpoint's whole owner folder.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task RemoveOwnerFolderAsync(CancellationToken cancellationToken = default);
}
