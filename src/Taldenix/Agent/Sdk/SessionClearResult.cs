/*
 * Holds the clear flag, an optional Unfinished string and a snapshot.
 */
namespace Taldenix.Agent.Sdk;

public sealed record SessionClearResult(
    bool Cleared,
    string? Unfinished,
    SessionSnapshot Session);
