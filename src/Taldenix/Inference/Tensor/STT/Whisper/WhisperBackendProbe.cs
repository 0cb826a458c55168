/*
 * Reports whether the Whisper native runtime can serve a requested backend, doing the work on a
 * thread-pool task. A request passes through the shared local-request validation, a backend-kind
 * filter, and the shared unbound-native-plan rejection, and any of these can end the probe early.
 * The runtime is then inspected, through the injected delegate or WhisperRuntime.Inspect, into a
 * three-valued result: null for no information, false for unavailable, true for callable. That
 * result becomes the Unknown, Unavailable or Noticed state together with a message. Inspection
 * exceptions other than cancellation and out-of-memory become Unavailable instead of propagating.
 */
using Taldenix.Inference.Tensor.Common;
using Whisper.net.LibraryLoader;

namespace Taldenix.Inference.Tensor.STT.Whisper;

/// <summary>
/// When runtimeInfo is null, WhisperRuntime.Inspect supplies the runtime state.
/// </summary>
internal sealed class WhisperBackendProbe(
    Func<WhisperRuntimeState>? runtimeInfo = null) : ITensorBackendProbe
{
    public Task<TensorBackendAvailability> CheckAsync(
        TensorBackendProbeRequest request,
        CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        cancellationToken.ThrowIfCancellationRequested();
        var binding = TensorBackendProbes.ValidateLocalRequest(
            request, WhisperSetup.Definition.Implementation.Id);
        // Any non-null result from the shared validation is returned as is, so the checks below
        // run only after it passes.
        if (binding is not null) return binding;
        var requested = request.RequestedBackend;
        // Other backend kinds are refused before the native runtime is touched.
        if (requested is not (TensorBackendKind.Auto or
                TensorBackendKind.Cpu or TensorBackendKind.Cuda))
            return TensorBackendAvailability.Observe(
                request,
                TensorBackendAvailabilityState.UnsupportedRequest,
                "This adapter supports CPU and GGML CUDA execution.");
        var rejected = TensorBackendProbes.RejectUnboundNativePlan(request);
        if (rejected is not null) return rejected;
        bool? available;
        string message;
        WhisperRuntimeState state;
        try
        {
            state = (runtimeInfo ?? WhisperRuntime.Inspect)();
            // Blank runtime info yields Unknown rather than Unavailable. Only an explicit CUDA
            // request needs the CUDA 12 library; Auto and CPU accept the CPU runtime.
            available = string.IsNullOrWhiteSpace(state.Info)
                ? null
                : requested != TensorBackendKind.Cuda ||
                    state.Library == RuntimeLibrary.Cuda12;
            // Examples: Auto with the Cuda12 library loaded gives true and the CUDA message; Auto
            // with the CPU library gives true and the automatic-CPU message; Cuda with the CPU
            // library gives false.
            message = available is null
                ? "The Whisper native runtime returned no availability information."
                : available is false
                ? "The CUDA 12 Whisper runtime is unavailable. Automatic " +
                    "selection permits CPU execution."
                : requested == TensorBackendKind.Cpu
                    ? "The Whisper native runtime is callable for CPU execution. " +
                        "Model allocation is not guaranteed."
                    : state.Library == RuntimeLibrary.Cuda12
                        ? "The CUDA 12 Whisper runtime is callable. GPU model " +
                            "allocation is not guaranteed; automatic selection " +
                            "permits CPU fallback."
                        : "Automatic Whisper selection uses the callable CPU runtime. " +
                            "Model allocation is not guaranteed.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            and not OutOfMemoryException)
        {
            // The native loader must not terminate Host preflight. The precise
            // failure class remains part of the diagnostic.
            available = false;
            message = "The Whisper native runtime could not be initialized " +
                $"on this machine ({exception.GetType().Name}): {exception.Message}";
        }
        // Checked again after inspection, so a caller that cancelled meanwhile gets
        // OperationCanceledException instead of a stale result.
        cancellationToken.ThrowIfCancellationRequested();
        return TensorBackendAvailability.Observe(
            request,
            available is null
                ? TensorBackendAvailabilityState.Unknown
                : available is false
                ? TensorBackendAvailabilityState.Unavailable
                : TensorBackendAvailabilityState.Noticed,
            message);
    }, cancellationToken);
}
