using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>One announced topic with every plugin that publishes it.</summary>
/// <param name="Relative">The topic path below the publisher, topic/event/schema.</param>
/// <param name="Publishers">Publishing plugin ids with their declarations, in ordinal id order.</param>
/// <param name="Conflict">True when the publishers declare different schemas.</param>
public sealed record BusCatalogEntry(
    string Relative,
    ImmutableArray<(string PluginId, BusTopicDeclaration Declaration)> Publishers,
    bool Conflict);

/// <summary>The message bus topics a publication announces, one entry per topic path.</summary>
public static class BusCatalog
{
    public static ImmutableArray<BusCatalogEntry> From(PluginPublication publication)
    {
        ArgumentNullException.ThrowIfNull(publication);
        return [.. publication.Generations
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .SelectMany(pair => pair.Value.Topics.Select(topic => (pair.Key, topic)))
            .GroupBy(item => item.topic.Relative, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group =>
            {
                ImmutableArray<(string PluginId, BusTopicDeclaration Declaration)> publishers = [.. group];
                var conflict = publishers.Select(item => item.Declaration.JsonSchema?.GetRawText() ?? item.Declaration.Schema)
                    .Distinct(StringComparer.Ordinal).Skip(1).Any();
                return new BusCatalogEntry(group.Key, publishers, conflict);
            })];
    }
}
