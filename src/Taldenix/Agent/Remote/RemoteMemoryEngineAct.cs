/*
 * Immutable record pairing a kind string with an optional action string.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteMemoryEngineAct(string Kind, string? Action);
