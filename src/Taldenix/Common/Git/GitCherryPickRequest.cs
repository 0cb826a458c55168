namespace Taldenix.Common.Git;

/// <summary>
/// Describes a high-level cherry-pick operation.
/// </summary>
public sealed record GitCherryPickRequest(
    string Repository,
    GitSequenceAction Action,
    IReadOnlyList<string> Commits);
