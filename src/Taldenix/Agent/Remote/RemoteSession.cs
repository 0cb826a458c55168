/*
 * A remote session's identifier, display title and busy flag.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteSession(Guid Id, string Title, bool Busy);
