/*
 * Names the categories of failure a ticket operation can report to its caller.
 */
namespace Taldenix.Tickets;

public enum TicketFailureKind
{
    CredentialMissing,
    Unauthorized,
    Forbidden,
    NotFound,
    InvalidRequest,
    RateLimited,
    ServiceUnavailable,
    OutcomeUnknown,
    NoTransition,
    AmbiguousTransition,
    Configuration,
    Protocol,
    TooLarge,
}
