/*
 * Reports whether a requested backend can run Qwen on this machine. CheckAsync validates the
 * request first. Native ggml backends go to a runtime owner, either the injected one or the shared
 * one from GetOrCreate. Every other backend runs the synchronous Check on the thread pool, using
 * the real availability test. Check validates again, rules out ONNX and CUDA on macOS, and maps
 * the availability test's outcome to Available, Unavailable or Unknown. The test is a delegate, so
 * Check can run with any function supplied.
 */
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Ggml;

namespace Taldenix.Inference.Tensor.LLM.Qwen;

internal sealed class QwenBackendProbe(GgmlRuntimeOwner? runtimeOwner = null) : ITensorBackendProbe {
    private readonly GgmlRuntimeOwner? _runtimeOwner = runtimeOwner;
    public Task<TensorBackendAvailability> CheckAsync(TensorBackendProbeRequest request,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Validating here returns invalid requests at once, without queuing thread-pool work.
        if (TensorBackendProbes.ValidateLocalRequest(request, QwenSetup.Definition.Implementation.Id) is
            { } invalid)
            return Task.FromResult(invalid);
        if (GgmlRuntimeOwner.IsNative(request.RequestedBackend))
            return (_runtimeOwner ?? GgmlRuntimeOwner.GetOrCreate()).CheckAsync(request, cancellationToken);
        // The token is also passed to Task.Run, so a token already cancelled stops the work before
        // Check starts.
        return Task.Run(() => Check(request, IsBackendAvailable, cancellationToken), cancellationToken);
    }
    internal static TensorBackendAvailability Check(TensorBackendProbeRequest request,
            Func<TensorBackendKind, bool> isBackendAvailable, CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        // Check is internal and can be called directly, so it repeats the validation instead of
        // relying on CheckAsync.
        if (TensorBackendProbes.ValidateLocalRequest(request, QwenSetup.Definition.Implementation.Id) is
            { } invalid)
            return invalid;
        var backend = request.RequestedBackend;
        if (backend is TensorBackendKind.Onnx ||
            OperatingSystem.IsMacOS() && backend is TensorBackendKind.Cuda)
            return TensorBackendAvailability.Observe(request,
                TensorBackendAvailabilityState.Unsupported,
                "This backend is unsupported by Qwen on the target platform.");
        // CPU skips the unbound native plan check. For any other backend, a non-null result from
        // that check is returned as it is.
        if (backend is not TensorBackendKind.Cpu &&
            TensorBackendProbes.RejectUnboundNativePlan(request) is { } rejected)
            return rejected;
        bool? available;
        // Loader failures mean the backend is definitely unavailable. InvalidOperationException
        // and IOException leave it unknown. Any other exception propagates to the caller.
        try { available = isBackendAvailable(backend); }
        catch (Exception ex) when (ex is
            DllNotFoundException or EntryPointNotFoundException or
            BadImageFormatException or PlatformNotSupportedException) { available = false; }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) {
            // Bounded diagnostics: a repeated device or driver failure cannot grow
            // the availability result with retained exception state.
            available = null;
        }
        // Checking after the probe means a cancellation that arrives during the probe discards its
        // result.
        cancellationToken.ThrowIfCancellationRequested();
        var state = available switch {
            true => TensorBackendAvailabilityState.Available,
            false => TensorBackendAvailabilityState.Unavailable,
            _ => TensorBackendAvailabilityState.Unknown,
        };
        var reason = available == true
            ? $"{backend} runtime prerequisites are available. Model allocation is not guaranteed."
            : available == false
                ? $"{backend} runtime/device prerequisites are unavailable."
                : $"{backend} availability is unknown.";
        // Only CPU and CUDA get a device entry, and it carries the same tri-state value. For
        // example, CUDA throwing IOException yields state Unknown and a device with null
        // availability.
        var devices = backend is TensorBackendKind.Cpu or TensorBackendKind.Cuda
            ? [new TensorBackendDeviceCapability(backend, available)]
            : Array.Empty<TensorBackendDeviceCapability>();
        return TensorBackendAvailability.Observe(request, state, reason, devices);
    }
    /// <summary>
    /// Any kind other than CPU or CUDA that reaches here is reported as unavailable.
    /// </summary>
    private static bool IsBackendAvailable(TensorBackendKind backend) => backend switch {
        TensorBackendKind.Cpu => true,
        TensorBackendKind.Cuda => TensorSharp.Cuda.CudaBackend.IsAvailable(),
        _ => false,
    };
}
