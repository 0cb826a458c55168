namespace Taldenix.Common.Git;
/// <summary>Result from applying one Git stash entry.</summary>
/// <param name="State">Resulting sequence state after the stash apply attempt.</param>
/// <param name="ConflictedPaths">Files conflicted after the stash apply attempt.</param>
public sealed record GitStashApplyResult(GitSequenceState State, IReadOnlyList<string> ConflictedPaths);
