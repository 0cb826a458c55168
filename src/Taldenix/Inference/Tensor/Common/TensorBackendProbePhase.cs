/*
 * Names the stage of a backend probe: validation, loading or initialization.
 */
namespace Taldenix.Inference.Tensor.Common;
public enum TensorBackendProbePhase
{
    Validation,
    Load,
    Initialization,
}
