namespace Taldenix.Inference.Tensor.Common;

/// <summary>Application-owned installed/attached model set; this is not fetchable model metadata.</summary>
public interface ITensorModelList
{
    Task<TensorModelListing> ReadAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Raised when the installed or attached set changes. Readers should call ReadAsync again.
    /// </summary>
    event EventHandler? Changed;
}
