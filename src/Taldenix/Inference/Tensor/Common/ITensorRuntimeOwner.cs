namespace Taldenix.Inference.Tensor.Common;

/// <summary>Probes and protects one native runtime in a single process.</summary>
public interface ITensorRuntimeOwner :
    ITensorBackendProbe,
    IAsyncDisposable
{
    /// <summary>
    /// The backend plan this owner probes and loads.
    /// </summary>
    TensorRuntimePlan Plan { get; }
    TensorRuntimeState State { get; }
    /// <summary>
    /// The backend currently loaded, or null before initialization.
    /// </summary>
    TensorRuntimeBackendIdentity? Current { get; }
}
