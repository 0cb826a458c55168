/*
 * Removal outcome: status, preservation check, nullable remaining path and branch ref, and a
 * diagnostic that defaults to null.
 */
namespace Taldenix.Common.Git;

public sealed record GitRemovalResult(
    GitRemovalStatus Status,
    GitPreservationCheck Preservation,
    string? RemainingPath,
    string? BranchRef,
    string? Diagnostic = null);
