/*
 * Declares a positional record pairing a SessionErrorKind with a message string, the type of
 * SessionReply's nullable Error field.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record SessionError(
    SessionErrorKind Kind,
    string Message);
