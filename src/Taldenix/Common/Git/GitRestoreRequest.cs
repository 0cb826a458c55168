namespace Taldenix.Common.Git;
/// <summary>Request to restore paths from an existing commit.</summary>
/// <param name="Repository">Repository path as recognized by the executor.</param>
/// <param name="Revision">Commit-ish to restore from.</param>
/// <param name="Paths">Repository-relative paths to restore.</param>
public sealed record GitRestoreRequest(string Repository, string Revision, IReadOnlyList<string> Paths);
