using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The text form of a candidate key in saved choices: plugin id, version and source location
/// joined by '@'. Ids and versions hold no '@', so a location may.
/// </summary>
internal static class PluginCatalogIntent
{
    internal static string KeyText(CandidateKey candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        return $"{candidate.PluginId}@{candidate.Version}@{candidate.SourceLocation}";
    }

    internal static CandidateKey ParseKeyText(string? text)
    {
        var parts = text?.Split('@', 3);
        if (parts is not { Length: 3 } || !PluginIdSyntax.IsValid(parts[0]) || parts[1].Length == 0
            || !Path.IsPathFullyQualified(parts[2]))
            throw new InvalidDataException($"'{text}' is not a saved plugin candidate.");
        return new CandidateKey(parts[0], parts[1], parts[2]);
    }
}
