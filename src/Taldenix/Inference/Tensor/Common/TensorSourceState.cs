/*
 * Outcomes of source requests and checks; Ready is an alias of Available and equals it.
 */
namespace Taldenix.Inference.Tensor.Common;

/// <summary>Providers deliberately avoid claiming a universal revoked-versus-nonexistent distinction.</summary>
public enum TensorSourceState
{
    Available,
    AuthenticationRequired,
    Gated,
    AccessDenied,
    NotFound,
    /// <summary>
    /// TensorSourceHttp maps timeouts, network errors, 408, 429 and 5xx responses here.
    /// </summary>
    TransientFailure,
    Unverified,
    InvalidRequest,
    Malformed,
    Acceptable,
    Trusted,
    IncompatibleSelection,
    Ready = Available,
    IncompatiblePack,
}
