using Taldenix.Agent.Sdk;
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Host-layer declaration of a single plugin-declared secret.
/// </summary>
public sealed record SecretDeclaration(
    string Key,
    string DisplayName,
    string ShortDescription)
{
    /// <summary>
    /// Optional grouping label; null leaves the secret ungrouped.
    /// </summary>
    public string? Group { get; init; }
}
