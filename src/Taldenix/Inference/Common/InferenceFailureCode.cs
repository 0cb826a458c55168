/*
 * Groups why an inference call failed, separating request errors, model or backend problems,
 * capacity, authorization, timeouts and protocol breakdowns.
 */
namespace Taldenix.Inference.Common;

/// <summary>The category of an inference failure.</summary>
public enum InferenceFailureCode
{
    InvalidRequest,
    UnsupportedFeature,
    ModelUnavailable,
    ModelCorrupt,
    BackendUnavailable,
    CapacityExhausted,
    ExecutionFailed,
    AuthenticationRequired,
    AccessDenied,
    TimedOut,
    ProtocolFailure,
}
