/*
 * Loads native libraries and starts tensor backends: GGML has its native library lookup redirected
 * to a handle loaded earlier and then gets an availability check, while MLX receives its library
 * path through an environment variable before its availability check.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Taldenix.Inference.Tensor.Common;
using TensorSharp.GGML;
using TensorSharp.MLX;

namespace Taldenix.Inference.Tensor.Ggml;

internal sealed class NativeLibraries : INativeLibraries
{
   private const String GgmlLibraryName = "GgmlOps";

   internal static NativeLibraries Instance { get; } = new NativeLibraries();

   public nint Load(string path)
   {
      return NativeLibrary.Load(path);
   }

   public void StartGgml(TensorBackendKind backend, nint entry)
   {
      // The handler gives the supplied handle only to GgmlOps lookups from the GGML wrapper
      // assembly; any other lookup gets zero, so it stays unresolved by this handler.
      Assembly ggml = typeof(GgmlBackendType).Assembly;

      (AssemblyLoadContext.GetLoadContext(ggml) ?? AssemblyLoadContext.Default).ResolvingUnmanagedDll +=
         (assembly, name) =>
            assembly == ggml && name == GgmlLibraryName ? entry : IntPtr.Zero;

      // ROCm maps to GGML's Hip backend, and any unlisted kind throws.
      GgmlBackendType ggmlBackend = backend switch
      {
         TensorBackendKind.Metal => GgmlBackendType.Metal,
         TensorBackendKind.Cuda => GgmlBackendType.Cuda,
         TensorBackendKind.Vulkan => GgmlBackendType.Vulkan,
         TensorBackendKind.Rocm => GgmlBackendType.Hip,
         _ => throw new ArgumentOutOfRangeException(nameof(backend))
      };

      GgmlBasicOps.EnsureBackendAvailable(ggmlBackend);
   }

   public void StartMlx(String entryPath)
   {
      // TensorSharp's MLX wrapper owns one process-wide mlx-c dispatch table.
      // The environment override avoids its relative mlx-c probes and points
      // the same table at the C ABI ops+runtime library.
      Environment.SetEnvironmentVariable("TENSORSHARP_MLX_LIBRARY", entryPath);

      // The variable is set before this check so that the availability probe already sees
      // entryPath.
      if (!MlxBackend.IsAvailable())
      {
         throw new InvalidOperationException(
            "TensorSharp's MLX backend reported that it is not available.");
      }
   }
}
