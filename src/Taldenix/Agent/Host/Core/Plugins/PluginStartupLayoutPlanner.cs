/*
 * Turns one validated plugin manifest into either a startup layout blueprint or a list of
 * discovery problems. The planner keeps a fixed set of placement names and checks each surface's
 * requested placement against it. Inspect visits surfaces in ordinal id order and keeps only
 * persistent ones that have a placement or at least one startup attachment. Any problem suppresses
 * the whole blueprint. The records pass the result onward: reservations pair a candidate with its
 * blueprint, and plans and prepared startups bundle them.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Startup-layout entry for one persistent plugin surface.
///
/// One declaration yields both the host-surface placement (when one applies)
/// and the startup-attachment set, ordered by attachment id.
/// </summary>
public sealed record PluginStartupSurfaceLayout(
    string SurfaceId,
    string DisplayName,
    string Icon,
    string Scope,
    string? Placement,
    ImmutableArray<PluginStartupAttachment> StartupAttachments,
    PluginPanelNavigation Navigation = PluginPanelNavigation.FollowSelectedContext)
{
    /// <summary>No host tab strip around the materialized panel(s).</summary>
    public bool Tabless { get; init; }
}

/// <summary>
/// Inspect sets Layout only when Problems is empty, and leaves it null otherwise.
/// </summary>
public sealed record PluginStartupLayoutInspection(
    PluginStartupLayoutBlueprint? Layout,
    ImmutableArray<PluginDiscoveryProblem> Problems);

/// <summary>
/// A staged candidate mapped to its exact bootstrap layout blueprint.
/// </summary>
public sealed record PluginStartupLayoutReservation(
    CandidateKey Candidate,
    PluginStartupLayoutBlueprint Layout);

/// <summary>
/// Host startup layout plan: a revision plus the candidates mapped to their
/// layout blueprints.
/// </summary>
public sealed record StartupLayoutPlan(
    long Revision,
    ImmutableArray<PluginStartupLayoutReservation> Candidates);

/// <summary>
/// Pure planner for validated plugin manifests.
/// </summary>
public sealed class PluginStartupLayoutPlanner
{
    /// <summary>
    /// Matching is ordinal, so "Left" and "left" count as different placements.
    /// </summary>
    private readonly System.Collections.Immutable.ImmutableHashSet<string> supportedPlacements;

    /// <summary>
    /// Throws on a null sequence or on any null or whitespace name; duplicate names collapse into
    /// one set entry.
    /// </summary>
    public PluginStartupLayoutPlanner(IEnumerable<string> supportedPlacements)
    {
        ArgumentNullException.ThrowIfNull(supportedPlacements);
        var builder = ImmutableHashSet.CreateBuilder<string>(StringComparer.Ordinal);
        foreach (var name in supportedPlacements)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            builder.Add(name);
        }

        this.supportedPlacements = builder.ToImmutable();
    }

    /// <summary>
    /// Collects every problem in a single pass, so one call reports all failing surfaces rather
    /// than stopping at the first.
    /// </summary>
    public PluginStartupLayoutInspection Inspect(PluginManifest manifest, string sourceLocation)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceLocation);

        var problems = new List<PluginDiscoveryProblem>();
        var surfaces = ImmutableArray.CreateBuilder<PluginStartupSurfaceLayout>();
        // Ordinal id ordering makes the output independent of the manifest's surface order.
        foreach (var surface in manifest.Surfaces.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            // Runs before the presence filter, so a non-persistent surface requesting an unknown
            // placement such as "dock" still produces a problem.
            if (surface.Placement is { } requested && !supportedPlacements.Contains(requested))
            {
                problems.Add(new PluginDiscoveryProblem(
                    sourceLocation,
                    "unsupported-placement",
                    $"Surface '{surface.Id}' requests placement '{requested}', which this host cannot plan."));
            }

            // Exact ordinal comparison; only surfaces whose presence is "persistent" reach the
            // layout.
            if (surface.Presence != "persistent")
            {
                continue;
            }

            // A persistent surface needs a placement or at least one startup attachment, otherwise
            // it could not appear at startup.
            if (surface.Placement is null && surface.StartupAttachments.IsEmpty)
            {
                problems.Add(new PluginDiscoveryProblem(
                    sourceLocation,
                    "startup-presence-unavailable",
                    $"Persistent surface '{surface.Id}' has no host placement or startup attachment."));
                continue;
            }

            surfaces.Add(new PluginStartupSurfaceLayout(
                surface.Id,
                surface.DisplayName,
                surface.Icon,
                surface.Scope,
                surface.Placement,
                ImmutableCollectionsMarshal.AsImmutableArray(surface.StartupAttachments
                    .OrderBy(item => item.Id, StringComparer.Ordinal)
                    .ToArray()),
                surface.Navigation)
            {
                Tabless = surface.Tabless
            });
        }

        // A single problem discards all the surfaces collected so far.
        if (problems.Count > 0)
        {
            return new PluginStartupLayoutInspection(
                null,
                ImmutableCollectionsMarshal.AsImmutableArray(problems.ToArray()));
        }

        return new PluginStartupLayoutInspection(
            new PluginStartupLayoutBlueprint(
                manifest.Id,
                manifest.Version,
                surfaces.ToImmutable()),
            ImmutableArray<PluginDiscoveryProblem>.Empty);
    }
}

/// <summary>
/// Startup preparation result: the startup snapshot and the candidate layout
/// reservations.
/// </summary>
public sealed record PreparedPluginStartup(
    PluginStartupSnapshot Snapshot,
    ImmutableArray<PluginStartupLayoutReservation> Reservations);
