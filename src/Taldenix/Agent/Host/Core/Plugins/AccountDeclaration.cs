using Taldenix.Agent.Sdk;
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;


/// <summary>
/// Host-layer declaration of a single plugin-declared account slot.
/// </summary>
public sealed record AccountDeclaration(
    string Key,
    string Provider,
    ImmutableArray<string> Scopes,
    SettingScope Scope,
    string DisplayName,
    string ShortDescription)
{
    /// <summary>
    /// Optional grouping label; null leaves the account slot ungrouped, separate from the provider,
    /// scopes and setting scope.
    /// </summary>
    public string? Group { get; init; }
}
