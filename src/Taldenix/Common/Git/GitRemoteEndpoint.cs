/*
 * Models Git remotes as named fetch and push endpoint lists with nullable host, port and path,
 * plus a commit resolution whose id may be null.
 */
namespace Taldenix.Common.Git;

public sealed record GitRemoteEndpoint(
    GitRemoteTransport Transport,
    GitRemoteIdentityStatus Status,
    string? Host,
    int? Port,
    string? RepositoryPath);

public sealed record GitRemoteInfo(
    string Name,
    IReadOnlyList<GitRemoteEndpoint> Fetch,
    IReadOnlyList<GitRemoteEndpoint> Push);

public sealed record GitCommitResolution(
    GitCommitResolutionStatus Status,
    GitObjectFormat ObjectFormat,
    string? CommitId);
