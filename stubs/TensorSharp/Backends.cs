// Stand-in for TensorSharp's native backend entry points (TensorSharp is outside code that no
// registry serves). The native GGML, MLX and CUDA runtimes are not rebuilt: each check only asks
// whether its native library can be loaded on this machine, so a host without them reports the
// backend as unavailable the way the callers expect.
using System.Reflection;
using System.Runtime.InteropServices;

namespace TensorSharp.GGML
{
    public enum GgmlBackendType
    {
        Cpu,
        Metal,
        Cuda,
        Vulkan,
        Hip,
    }

    public static class GgmlBasicOps
    {
        /// <summary>Throws unless the GgmlOps native library resolves for this assembly.</summary>
        public static void EnsureBackendAvailable(GgmlBackendType backend)
        {
            if (!NativeLibrary.TryLoad("GgmlOps", typeof(GgmlBasicOps).Assembly, null, out _))
                throw new DllNotFoundException($"The GgmlOps native library for the {backend} backend could not be loaded.");
        }
    }
}

namespace TensorSharp.MLX
{
    public static class MlxBackend
    {
        /// <summary>Whether the mlx-c library named by TENSORSHARP_MLX_LIBRARY loads.</summary>
        public static bool IsAvailable() =>
            Environment.GetEnvironmentVariable("TENSORSHARP_MLX_LIBRARY") is { Length: > 0 } path
            && NativeLibrary.TryLoad(path, out _);
    }
}

namespace TensorSharp.Cuda
{
    public static class CudaBackend
    {
        /// <summary>Whether a CUDA 12 runtime library loads on this machine.</summary>
        public static bool IsAvailable() =>
            NativeLibrary.TryLoad(OperatingSystem.IsWindows() ? "cudart64_12" : "libcudart.so.12", Assembly.GetExecutingAssembly(), null, out _);
    }
}
