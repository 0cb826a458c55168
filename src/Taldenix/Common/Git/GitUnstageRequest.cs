/*
 * Record of a repository and a path list; record equality compares the list by reference, not by
 * its contents.
 */
namespace Taldenix.Common.Git;

public sealed record GitUnstageRequest(string Repository, IReadOnlyList<string> Paths);
