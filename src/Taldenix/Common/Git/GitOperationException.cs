namespace Taldenix.Common.Git;

/// <summary>
/// Thrown when a Git operation fails with an identified failure mode.
/// Callers inspect <see cref="Failure"/> to decide how to react.
/// </summary>
public sealed class GitOperationException : IOException
{
    /// <summary>
    /// Derives from IOException, so existing catch blocks for I/O failures also catch these; the
    /// message is passed to the base type.
    /// </summary>
    public GitOperationException(GitFailure failure, string message) : base(message) =>
        Failure = failure;

    public GitFailure Failure { get; }
}
