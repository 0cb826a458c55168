using System.Text.Json.Serialization;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Permissions;

// A blocking rule: an invocation whose effect matches and whose primary
// input matches the pattern is blocked. A rule without effect covers any
// effect, a rule without a match covers the whole effect. The pattern must
// match the whole primary input, which may hold several lines, with "*" as a
// wildcard.
public sealed record DenyRule(
    [property: JsonPropertyName("effect")] ToolEffect? Effect,
    [property: JsonPropertyName("match")] string? Match = null);
