/*
 * Flat immutable row of peer fields: two ids, two strings, two flags and an integer Status.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record PeerRowDto (
    Guid Id,
    Guid ProjectId,
    string Title,
    string Focus,
    bool Archived,
    int Status,
    bool QuestionHeld);
