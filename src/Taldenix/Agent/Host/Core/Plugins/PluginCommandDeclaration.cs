/*
 * Immutable plugin command and tool-source records sharing id, display name and description
 * fields.
 */
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;


#region types
public sealed record PluginCommandDeclaration(
    string Id,
    string DisplayName,
    string Description);

public sealed record PluginToolSourceDeclaration(
    string Id,
    string DisplayName,
    string Description)
{
    public string? ManagedIn { get; init; }
    /// <summary>
    /// Defaults to empty, avoiding a default ImmutableArray that throws on enumeration.
    /// </summary>
    public ImmutableArray<string> Tools { get; init; } = ImmutableArray<string>.Empty;
    public bool RuntimeTools { get; init; }
}
#endregion
