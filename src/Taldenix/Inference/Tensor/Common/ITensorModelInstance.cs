namespace Taldenix.Inference.Tensor.Common;

/// <summary>Serializes engine, model, backend, and resource state.</summary>
public interface ITensorModelInstance : IAsyncDisposable
{
    /// <summary>Raised after every engine or model lifecycle transition, including failures.</summary>
    event EventHandler<TensorEngineStatus>? EngineStatusChanged;
    /// <summary>
    /// Returns a snapshot of the current engine and model state.
    /// </summary>
    Task<TensorModelObservation> GetObservationAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The backend the caller asked for, which may be Auto.
    /// </summary>
    TensorBackendKind RequestedBackend { get; }
    /// <summary>
    /// Lifecycle order is Start, then Load and Unload as needed, then Stop. Each step raises
    /// EngineStatusChanged.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);
    Task LoadAsync(TensorModelKey model, CancellationToken cancellationToken = default);
    Task UnloadAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}
