/*
 * Wraps a read-only list of sessions as one returned value.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteSessions(IReadOnlyList<RemoteSession> Sessions);
