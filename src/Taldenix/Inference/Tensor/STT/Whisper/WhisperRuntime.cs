/*
 * Serializes every use of the Whisper.net native runtime behind one lock, covering both inspection
 * and model allocation. Before any library is loaded it sets the library search order to CUDA 12,
 * then CPU. Load chooses GPU use from the requested backend and the loaded library, builds a
 * factory, and proves it executable with a language detection over 16000 zero samples. Allocate
 * retries on CPU once for Auto requests when the GPU attempt throws WhisperModelLoadException or
 * OutOfMemoryException. WhisperBackendObservation watches native log messages during each attempt
 * to report whether CUDA was really selected.
 */
using System.Globalization;
using Taldenix.Inference.Tensor.Common;
using Whisper.net;
using Whisper.net.Logger;
using Whisper.net.LibraryLoader;

namespace Taldenix.Inference.Tensor.STT.Whisper;

internal sealed record WhisperFactoryAllocation(global::Whisper.net.WhisperFactory Factory, TensorBackendKind Backend);
internal sealed record WhisperRuntimeState(string Info, RuntimeLibrary? Library);

internal static class WhisperRuntime
{
    /// <summary>
    /// Shared by Inspect and Load so changes to RuntimeOptions and factory creation never
    /// interleave across threads.
    /// </summary>
    private static readonly Lock Gate = new();

    internal static WhisperRuntimeState Inspect()
    {
        using var _ = Gate.EnterScope();
        return InspectCore();
    }

    private static WhisperRuntimeState InspectCore()
    {
        // The order is set only while no library has loaded; after that, LoadedLibrary is reported
        // unchanged.
        if (!RuntimeOptions.LoadedLibrary.HasValue)
        {
            // Order is CUDA, then CPU. Auto uses this pair to seek a GPU
            // before accepting a CPU executable.
            RuntimeOptions.RuntimeLibraryOrder = [RuntimeLibrary.Cuda12, RuntimeLibrary.Cpu];
        }

        return new(WhisperFactory.GetRuntimeInfo(), RuntimeOptions.LoadedLibrary);
    }

    internal static WhisperFactoryAllocation Load(
        string path,
        TensorBackendKind backend,
        int gpuDevice,
        CancellationToken token)
    {
        using var _ = Gate.EnterScope();
        token.ThrowIfCancellationRequested();
        var state = InspectCore();
        // Examples: Auto or Cuda with Cuda12 loaded gives true; Cuda with the CPU library gives
        // false; Cpu is always false.
        var useGpu = backend != TensorBackendKind.Cpu &&
            state.Library == RuntimeLibrary.Cuda12;
        return Allocate(backend == TensorBackendKind.Auto, useGpu, gpu =>
        {
            token.ThrowIfCancellationRequested();
            var observation = new WhisperBackendObservation(gpuDevice);
            // The logger is registered only for this attempt and removed when the scope ends, so a
            // CPU retry gets a fresh observation.
            using var scope = LogProvider.AddLogger((_, message) => observation.Observe(message));
            global::Whisper.net.WhisperFactory? factory = null;
            try
            {
                factory = WhisperFactory.FromPath(path, new WhisperFactoryOptions
                {
                    UseGpu = gpu,
                    GpuDevice = gpuDevice,
                    DelayInitialization = false,
                });
                using var executable = factory.CreateBuilder().Build();
                // A null detection result counts as a failed load; the exception lets Allocate
                // retry on CPU.
                if (executable.DetectLanguage(new float[16000]) is null)
                    throw new WhisperModelLoadException(
                        "Whisper could not initialize an executable model.");
                token.ThrowIfCancellationRequested();
                return new WhisperFactoryAllocation(
                    factory,
                    gpu ? observation.Backend : TensorBackendKind.Cpu);
            }
            catch
            {
                factory?.Dispose();
                throw;
            }
        });
    }

    /// <summary>
    /// The retry happens at most once and only when the first attempt used the GPU; exceptions from
    /// the CPU attempt propagate, and an explicit Cuda request never falls back.
    /// </summary>
    internal static T Allocate<T>(
        bool allowCpuFallback,
        bool useGpu,
        Func<bool, T> allocate)
    {
        try { return allocate(useGpu); }
        catch (Exception exception) when (
            allowCpuFallback && useGpu &&
            (exception is WhisperModelLoadException or OutOfMemoryException))
        {
            return allocate(false);
        }
    }
}

/// <summary>
/// Holds two flags set from native log lines seen during one allocation attempt.
/// </summary>
internal sealed class WhisperBackendObservation
{
    private readonly string selected;
    private int gpuSelected;
    private int gpuFailed;

    public WhisperBackendObservation(int gpuDevice) => selected =
        "whisper_backend_init_gpu: using CUDA" +
        gpuDevice.ToString(CultureInfo.InvariantCulture) + " backend";

    /// <summary>
    /// Volatile access makes flags written from the logging callback visible here; Cuda12 requires
    /// the selection line and no failure line.
    /// </summary>
    internal TensorBackendKind Backend =>
        Volatile.Read(ref gpuSelected) == 0 || Volatile.Read(ref gpuFailed) != 0
            ? TensorBackendKind.Cpu
            : TensorBackendKind.Cuda12;

    internal void Observe(string? message)
    {
        if (message is null) return;
        if (message.Contains(selected, StringComparison.Ordinal))
            Volatile.Write(ref gpuSelected, 1);
        if (message.Contains(
            "whisper_backend_init_gpu: failed to initialize",
            StringComparison.Ordinal))
            Volatile.Write(ref gpuFailed, 1);
    }
}
