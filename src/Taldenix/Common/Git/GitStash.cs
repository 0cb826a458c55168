/*
 * Immutable records for saving, listing and applying stashes. The apply request takes a
 * StashCommit string, the same field that save results and listed entries carry.
 */
namespace Taldenix.Common.Git;

public sealed record GitStashSaveRequest(
    string Repository,
    string Message,
    bool IncludeUntracked);

public sealed record GitStashSaveResult(string StashRef, string StashCommit);

public sealed record GitStashEntry(
    int Index,
    string StashCommit,
    string Message,
    string Branch);

public sealed record GitStashApplyRequest(string Repository, string StashCommit);
