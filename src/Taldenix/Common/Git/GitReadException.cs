/*
 * An IOException that also carries a GitReadFailure value alongside its message.
 */
namespace Taldenix.Common.Git;

public sealed class GitReadException : IOException
{
    public GitReadException(GitReadFailure failure, string message) : base(message)
    {
        Failure = failure;
    }

    public GitReadFailure Failure { get; }
}
