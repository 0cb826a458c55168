/*
 * Immutable record naming a repository, a sequence action and an optional, nullable upstream.
 */
namespace Taldenix.Common.Git;

public sealed record GitRebaseRequest(
    string Repository,
    GitSequenceAction Action,
    string? Upstream);
