/*
 * Lifecycle states of an engine and its model, including failure, disposal and idle states.
 */
namespace Taldenix.Inference.Tensor.Common;
public enum TensorEngineState
{
    Starting,
    Started,
    Loading,
    Loaded,
    Unloading,
    Unloaded,
    Stopping,
    Stopped,
    Failed,
    Absent,
    Downloaded,
    Ready,
    Running,
    Idle,
    Disposed,
    NoModelLoaded,
    ShuttingDown,
}
