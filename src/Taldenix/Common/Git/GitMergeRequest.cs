/*
 * Immutable value-equality record bundling a repository, sequence action, source and message for a
 * merge.
 */
namespace Taldenix.Common.Git;

public sealed record GitMergeRequest(
    string Repository,
    GitSequenceAction Action,
    string Source,
    string Message);
