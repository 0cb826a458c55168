namespace Taldenix.Agent.Plugins.Mcp;
using Taldenix.Agent.Plugin;
using AgentSdk = Taldenix.Agent.Sdk;
using Persistence = Taldenix.Persist;
using System.Collections;
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Taldenix.Agent.Common.UI;
using Taldenix.Mcp.Contracts;
using Microsoft.Extensions.Logging.Abstractions;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

/// <summary>
/// Immutable output of the pure effective-set computation. Winners hold one row per
/// name group, in precedence order; Overridden maps a losing owning row's stable key
/// to the row that beat it.
/// </summary>
internal sealed record McpEffectiveSet(
    IReadOnlyList<McpConfiguredServer> Winners,
    IReadOnlyDictionary<string, McpOverride> Overridden)
{
    /// <summary>Pure precedence-and-identity combination for one project. It does not touch persistence,
    /// ambient project context, ToolCatalog, or UI state.</summary>
    internal static McpEffectiveSet For(
        IEnumerable<McpConfiguredServer> servers, Guid projectId)
    {
        var winners = new List<McpConfiguredServer>();
        // Ordinal comparison, matching the ordinal name grouping.
        var overridden = new Dictionary<string, McpOverride>(StringComparer.Ordinal);
        // Only project rows whose ProjectId matches are kept. Global rows are kept for every
        // project.
        foreach (var group in servers
            .Where(server => server.Level == McpLevel.Global || server.ProjectId == projectId)
            .OrderBy(Rank)
            .GroupBy(server => server.Config.Name, StringComparer.Ordinal))
        {
            // If every entry in a group has an error, the top-ranked one still wins so the name
            // stays in the set. OrderBy is stable, so entries of equal rank keep their input
            // order. GroupBy keeps first-seen order, so Winners follow best rank.
            var winner = group.FirstOrDefault(server => server.Config.Error is null) ?? group.First();
            winners.Add(winner);
            // Losers that have an error get no override record. If two losers share a ControlKey,
            // the later one overwrites the earlier.
            foreach (var loser in group)
                if (!ReferenceEquals(loser, winner) && loser.Config.Error is null)
                    overridden[loser.ControlKey] = new McpOverride(
                        winner.ControlKey, winner.Config.Name, winner.Level, winner.Store, winner.StoreLabel);
        }
        return new McpEffectiveSet(winners, overridden);
    }

    /// <summary>Precedence only: project repository file 0, other project 1, global Taldenix 2,
    /// shipped 4, everything else 3.</summary>
    internal static int Rank(McpConfiguredServer server) => (server.Level, server.Store) switch
    {
        (McpLevel.Project, McpStore.RepositoryFile) => 0,
        (McpLevel.Project, _) => 1,
        (McpLevel.Global, McpStore.Taldenix) => 2,
        (_, McpStore.Shipped) => 4,
        _ => 3,
    };
}
