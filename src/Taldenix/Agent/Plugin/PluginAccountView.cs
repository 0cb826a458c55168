namespace Taldenix.Agent.Plugin;

/// <summary>
/// Presentation-only plugin account/operation state. Wire-shaped.
/// </summary>
public sealed record PluginAccountView(
    string Key,
    string DisplayName,
    string Provider,
    string Scope,
    string? Group,
    DateTimeOffset? UserSignedInAt,
    DateTimeOffset? ProjectSignedInAt,
    string? UserOperation,
    string? ProjectOperation);
