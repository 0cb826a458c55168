namespace Taldenix.Inference.Tensor.Common;
/// <summary>Availability remains separate from recipe and device compatibility.</summary>
public enum TensorBackendAvailabilityState
{
    Unknown,
    Unsupported,
    Unavailable,
    Available,
    /// <summary>
    /// The backend can only be used after the process restarts.
    /// </summary>
    RequiresProcessRestart,
    UnsupportedRequest,
    Noticed,
}
