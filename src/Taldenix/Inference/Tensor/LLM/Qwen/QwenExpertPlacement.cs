/*
 * Reports expert placement for a loaded Qwen4Exp model. On ggml GPU backends it reads a private
 * per-expert host flag array by reflection and counts the experts not on the host. The CUDA model
 * reports all of its layers. Every other case returns null.
 */
using System.Reflection;
using Taldenix.Inference.Tensor.Common;
using TensorSharp.Models;

namespace Taldenix.Inference.Tensor.LLM.Qwen;

internal static class QwenExpertPlacement
{
    public static TensorExpertPlacement? From(ModelBase model, string backend)
    {
        if (model is Qwen4ExpModel && backend is "ggml_metal" or "ggml_cuda" or "ggml_vulkan")
        {
            // Returns null when the field is absent or is not a bool array.
            var flags = typeof(Qwen4ExpModel).GetField("_expertOnHost",
                BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(model) as bool[];
            return flags is null ? null :
                new(flags.Count(host => !host), flags.Length);
        }
        return model is Qwen4ExpCudaModel cuda && backend == "cuda"
            ? new(cuda.Config.NumLayers, cuda.Config.NumLayers) : null;
    }
}
