/*
 * Record wrapping one path list; two results are equal only when they hold the same list instance.
 */
namespace Taldenix.Common.Git;

public sealed record GitUnstageResult(IReadOnlyList<string> UnstagedPaths);
