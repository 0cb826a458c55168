/*
 * States of a native runtime, including a CPU fallback and failure.
 */
namespace Taldenix.Inference.Tensor.Common;

public enum TensorRuntimeState
{
    Uninitialized,
    Initializing,
    Ready,
    Unavailable,
    CpuFallback,
    Failed,
}
