/*
 * Immutable record naming a repository, a remote and a list of ref strings.
 */
namespace Taldenix.Common.Git;

public sealed record GitRemoteRefsRequest
(
    string Repository,
    string Remote,
    IReadOnlyList<string> Refs);
