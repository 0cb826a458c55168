/*
 * Maps a requested tensor backend onto ONNX Runtime session options. Resolve turns Auto into
 * WebGPU. CreateOptions builds fully optimised SessionOptions, appending the packaged WebGPU
 * provider on a GPU device or leaving the CPU defaults, and throws BackendUnavailable for any
 * other backend.
 */
using System.Linq;
using Taldenix.Inference.Common;
using Taldenix.Inference.Tensor.Common;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.EP.WebGpu;

namespace Taldenix.Inference.Tensor.Embedding.Gemma;

/// <summary>
/// Resolves the embedding task's tensor backends to the providers ONNX Runtime actually
/// exposes: CPU and WebGPU.
/// </summary>
internal static class GemmaOnnxBackend
{
    /// <summary>
    /// Lazy registers the WebGPU provider library with the shared OrtEnv once, on the first WebGPU
    /// request; CPU sessions never touch it.
    /// </summary>
    private static readonly Lazy<OrtEnv> WebGpu = new(() =>
    {
        OrtEnv instance = OrtEnv.Instance();
        instance.RegisterExecutionProviderLibrary(
            "taldenix_embedding_gemma_webgpu",
            WebGpuEp.GetLibraryPath());
        return instance;
    });

    /// <summary>
    /// Auto picks WebGpu without probing, so on a machine with no GPU CreateOptions throws rather
    /// than falling back to CPU.
    /// </summary>
    internal static TensorBackendKind Resolve(TensorBackendKind requested) => requested switch
    {
        TensorBackendKind.Auto => TensorBackendKind.WebGpu,
        _ => requested,
    };

    internal static SessionOptions CreateOptions(TensorBackendKind backend)
    {
        var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        };
        try
        {
            if (backend == TensorBackendKind.WebGpu)
            {
                OrtEnv instance = WebGpu.Value;
                // A device must match the provider name, carry a library_path metadata entry and
                // be GPU hardware; the first match wins.
                OrtEpDevice device = instance.GetEpDevices().FirstOrDefault(device =>
                    device.EpName == WebGpuEp.GetEpName() &&
                    device.EpMetadata.Entries.ContainsKey("library_path") &&
                    device.HardwareDevice.Type == OrtHardwareDeviceType.GPU)
                    ?? throw new InferenceException(
                        InferenceFailureCode.BackendUnavailable,
                        "The packaged WebGPU provider found no GPU.");
                options.AppendExecutionProvider(instance, [device], new Dictionary<string, string>());
            }
            else if (backend != TensorBackendKind.Cpu)
            {
                throw new InferenceException(
                    InferenceFailureCode.BackendUnavailable,
                    "EmbeddingGemma supports CPU and WebGPU.");
            }
            return options;
        }
        catch
        {
            options.Dispose();
            throw;
        }
    }
}
