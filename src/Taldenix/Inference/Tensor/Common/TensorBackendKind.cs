namespace Taldenix.Inference.Tensor.Common;

/// <summary>One backend identity; GGML devices/threads/placements are backend settings.</summary>
public enum TensorBackendKind
{
    /// <summary>
    /// Auto leaves backend choice to the runtime. It is 0, so it is the default value.
    /// </summary>
    Auto = 0,
    Cpu,
    GgmlCpu,
    GgmlMetal,
    GgmlCuda,
    GgmlVulkan,
    Cuda,
    Mlx,
    CoreMl,
    WebGpu,
    Metal,
    Vulkan,
    Rocm,
    Onnx,
    Cuda12,
    CudaGgml,
    StubCuda,
    /// <summary>Names the managed CPU and native CUDA backends are also known by.</summary>
    CpuManaged = Cpu,
    CudaNative = Cuda,
    CpuNative = GgmlCpu,
    Default = Auto,
    Unspecified = Auto,
    Sycl,
    CUDA = Cuda,
    HIP = Rocm,
    SYCL = Sycl,
    MLX = Mlx,
    CPU = Cpu,
    CudaUnified,
    Native = Auto,
}
