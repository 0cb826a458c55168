/*
 * Reset outcome: status, preservation check, nullable head and branch, the removed untracked paths
 * as a non-nullable list, and a diagnostic that defaults to null.
 */
using System.Collections.Generic;

namespace Taldenix.Common.Git;

public sealed record GitResetResult(
    GitResetStatus Status,
    GitPreservationCheck Preservation,
    string? HeadCommit,
    string? BranchRef,
    IReadOnlyList<string> RemovedUntracked,
    string? Diagnostic = null);
