namespace Taldenix.Common.Git;

/// <summary>A Git branch with its full reference name and current commit identifier.</summary>
public sealed record GitBranchEntry(string FullRefName, string CommitId);
