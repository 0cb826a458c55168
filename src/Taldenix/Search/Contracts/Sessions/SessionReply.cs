namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// Common response envelope. UIs and domain consumers should treat
/// this envelope, not the MassTransit correlation metadata, as the stable
/// contract boundary.
/// </summary>
public sealed record SessionReply<T>(T Value, SessionError? Error);
