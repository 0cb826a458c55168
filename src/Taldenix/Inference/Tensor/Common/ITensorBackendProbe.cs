namespace Taldenix.Inference.Tensor.Common;

/// <summary>Loads and initializes one prepared backend in a disposable child process.</summary>
public interface ITensorBackendProbe
{
    /// <summary>
    /// A failed load affects only the child process, not the caller.
    /// </summary>
    Task<TensorBackendAvailability> CheckAsync(
        TensorBackendProbeRequest request, CancellationToken cancellationToken = default);
}
