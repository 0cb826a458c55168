namespace Taldenix.Common.Git;
/// <summary>Request to drop one Git stash entry.</summary>
/// <param name="Repository">Repository path as recognized by the executor.</param>
/// <param name="StashCommit">Exact stash commit to verify before deleting that stash entry.</param>
public sealed record GitStashDropRequest(string Repository, string StashCommit);
