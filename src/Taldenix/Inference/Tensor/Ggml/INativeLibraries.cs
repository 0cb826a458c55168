/*
 * Declares how native libraries are loaded and how the GGML and MLX tensor backends are started.
 */
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Ggml;

internal interface INativeLibraries
{
   nint Load(string path);
   void StartGgml(TensorBackendKind backend, nint entry);
   void StartMlx(string entryPath);
}
