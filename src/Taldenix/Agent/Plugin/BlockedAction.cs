/*
 * Immutable positional record pairing an action id with its blocking rule and hash string.
 */
namespace Taldenix.Agent.Plugin;

public sealed record BlockedAction(string Id, BlockedActionRule Rule, string Hash);
