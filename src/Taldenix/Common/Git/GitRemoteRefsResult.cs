/*
 * Immutable record of refs observed at a timestamp, with an outcome and a diagnostic defaulting to
 * null.
 */
namespace Taldenix.Common.Git;

public sealed record GitRemoteRefsResult
(
    DateTimeOffset ObservedAt,
    IReadOnlyList<GitRemoteRef> Refs,
    GitRemoteReadOutcome Outcome,
    string? Diagnostic = null
);
