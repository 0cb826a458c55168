namespace Taldenix.Git.Contracts;

/// <summary>
/// Identifies a version of a file: the working tree, the index, or a commit.
/// </summary>
public sealed record FileVersion(string Kind, string? Reference = null);
