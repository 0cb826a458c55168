namespace Taldenix.Common.Git;

/// <summary>
/// Git service request parsed from wire form before Git execution.
/// Host adapters construct this value; the service does not depend on host framework types.
/// </summary>
public sealed record GitPushRequest(
    string RepositoryPath,
    string RemoteName,
    string Source,
    string DestinationBranchRef,
    GitPushMode Mode = GitPushMode.Normal,
    string? ExpectedRemoteOid = null);
