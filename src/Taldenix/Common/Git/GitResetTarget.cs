/*
 * Reset targets derive from an abstract base: a new branch created from a start ref, or an
 * existing branch by name.
 */
namespace Taldenix.Common.Git;

public abstract record GitResetTarget;

public sealed record GitResetToNewBranch(string BranchName, string StartRef) : GitResetTarget;

public sealed record GitResetToExistingBranch(string BranchName) : GitResetTarget;
