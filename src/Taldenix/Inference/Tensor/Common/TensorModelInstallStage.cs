/*
 * Stages of a model install, with completed, failed and cancelled outcomes.
 */
namespace Taldenix.Inference.Tensor.Common;
public enum TensorModelInstallStage
{
    Checking,
    Downloading,
    Saving,
    Completed,
    Failed,
    Cancelled,
}
