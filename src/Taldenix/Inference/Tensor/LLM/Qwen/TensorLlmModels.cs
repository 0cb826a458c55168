/*
 * Holds fixed names and messages for the Qwen runtime, plus the backends it may run on.
 */
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.LLM.Qwen;

public static class TensorLlmModels
{
    public const string QwenRuntimeArchitecture = "qwen3-gguf";
    public const string VisionProjectorRole = "vision-projector";
    public const string MtpDraftRole = "mtp-draft";
    public const string Qwen3RetiredReason =
        "Qwen3 models are no longer supported. Qwen 3.5, Qwen 3.5 MoE, Qwen3-Next and Qwen 3.8 Flash Next models are.";

    /// <summary>
    /// Lists just the two CUDA kinds, built once into a set and exposed read-only.
    /// </summary>
    public static IReadOnlySet<TensorBackendKind> Backends { get; } = new[]
    {
        TensorBackendKind.Cuda,
        TensorBackendKind.CudaUnified
    }.ToHashSet();
}
