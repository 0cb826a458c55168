using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Decision.Laya;

/// <summary>
/// Decides whether Laya can run on the requested backend: ONNX Runtime's CPU provider always
/// can, Core ML only on macOS, and every other backend is unsupported.
/// </summary>
internal sealed class LayaBackendProbe : ITensorBackendProbe
{
    public Task<TensorBackendAvailability> CheckAsync(TensorBackendProbeRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        if (TensorBackendProbes.ValidateLocalRequest(request, LayaSetup.Definition.Implementation.Id) is { } invalid)
            return Task.FromResult(invalid);
        var backend = LayaDecisionInference.ResolveBackend(request.RequestedBackend);
        return Task.FromResult(backend switch
        {
            TensorBackendKind.Cpu => TensorBackendAvailability.Observe(request, TensorBackendAvailabilityState.Available,
                "ONNX Runtime's CPU provider needs no device.", [new TensorBackendDeviceCapability(backend, true)]),
            TensorBackendKind.CoreMl when OperatingSystem.IsMacOS() => TensorBackendAvailability.Observe(request, TensorBackendAvailabilityState.Available,
                "Core ML is part of macOS. Model allocation is not guaranteed."),
            _ => TensorBackendAvailability.Observe(request, TensorBackendAvailabilityState.Unsupported,
                "Laya runs only on the Core ML and CPU backends."),
        });
    }
}
