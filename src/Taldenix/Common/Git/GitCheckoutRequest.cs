/*
 * Immutable record pairing a repository with a branch ref; record equality compares both strings.
 */
namespace Taldenix.Common.Git;

public sealed record GitCheckoutRequest(string Repository, string BranchRef);
