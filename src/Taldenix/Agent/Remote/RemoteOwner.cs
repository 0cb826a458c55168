namespace Taldenix.Agent.Remote;

/// One remote file's owner — its kind and unique identifier.
public sealed record RemoteOwner(string Kind, Guid Id);
