/*
 * Declares the asynchronous, cancellable operations on model packs, each keyed by TensorModelKey
 * except listing, registering and importing. The operations are listing and registering
 * definitions, fetching one definition, reading status, installing or importing, verifying,
 * acquiring a TensorModelPackLease, and removing. Install and import take an optional progress
 * reporter that receives TensorModelInstallProgress values.
 */
namespace Taldenix.Inference.Tensor.Common;
public interface ITensorModelPackManager
{
    Task<IReadOnlyList<TensorModelPackDefinition>> GetDefinitionsAsync(
        CancellationToken cancellationToken = default);

    Task<TensorModelPackDefinition> RegisterAsync(
        TensorModelPackDefinition definition,
        CancellationToken cancellationToken = default);

    Task<TensorModelPackDefinition> GetRequiredDefinitionAsync(
        TensorModelKey key, CancellationToken cancellationToken = default);

    Task<TensorModelPackStatus> GetStatusAsync(
        TensorModelKey key, CancellationToken cancellationToken = default);

    /// <summary>
    /// The progress reporter defaults to null.
    /// </summary>
    Task InstallAsync(TensorModelKey key, IProgress<TensorModelInstallProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<TensorModelImportResult> ImportAsync(TensorModelImportRequest request,
        IProgress<TensorModelInstallProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a TensorModelPackStatus, the same type GetStatusAsync returns.
    /// </summary>
    Task<TensorModelPackStatus> VerifyAsync(TensorModelKey key,
        CancellationToken cancellationToken = default);

    Task<TensorModelPackLease> AcquireAsync(TensorModelKey key,
        CancellationToken cancellationToken = default);

    Task RemoveAsync(TensorModelKey key, CancellationToken cancellationToken = default);
}
