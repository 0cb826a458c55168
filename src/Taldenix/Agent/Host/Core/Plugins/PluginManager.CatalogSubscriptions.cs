/*
 * The PluginManager part shown here keeps the published catalog view current and checks whether
 * plugin transitions are covered by the running operation. The publication and upgrade change
 * handlers update shared fields under viewGate. The publication, upgrade and catalog source
 * handlers then call RefreshCatalog only once Startup is set. RecordAttempt and SetRequestProgress
 * refresh unconditionally.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed partial class PluginManager : IAsyncDisposable, IPluginManager, IPluginManagement, IPluginManagementLifecycle
{
    /// <summary>
    /// True only when a healthy owner exists for the candidate's plugin id, the graph allows
    /// activation against the healthy set, and that owner's parents match, as a set, the healthy
    /// owners of the resolved parent keys; duplicate healthy plugin ids or an unmatched resolved
    /// key throw.
    /// </summary>
    private bool HasCurrentBindings(Taldenix.Agent.Plugin.CandidateKey candidate, PluginDependencyGraph graph)
    {
        var healthy = generations.Capture().Where(owner => owner.IsHealthy).ToArray();
        var parent = healthy.SingleOrDefault(owner => owner.Candidate.PluginId == candidate.PluginId);
        var resolution = graph.Resolve(candidate, healthy.ToDictionary(owner => owner.Candidate.PluginId,
            owner => owner.Candidate, StringComparer.Ordinal));
        return parent != null && resolution.CanActivate &&
            parent.Parents.ToHashSet().SetEquals(resolution.Parents.Select(key =>
                healthy.Single(owner => owner.Candidate == key)));
    }
    /// <summary>
    /// Wraps the families as reserved-only needs, with no affected families or roles.
    /// </summary>
    private void RequireTransitionReservation(IEnumerable<string> families) =>
        RequireTransitionCoverage(new(ImmutableArray<string>.Empty, [.. families]));
    private void RequireTransitionCoverage(PluginTransitionScope needed)
    {
        // Walks from the innermost operation outward. Operations not active for this manager, or
        // with neither a scope nor a startup reservation, are skipped. The first usable one alone
        // decides, and finding none passes silently.
        for (var current = CurrentOperation; current != null; current = current.Parent)
        {
            if (!current.IsActiveFor(this))
            {
                continue;
            }
            // An explicit scope takes precedence over the startup reservation.
            var scope = current.Scope ?? current.StartupReservation;
            if (scope == null)
            {
                continue;
            }
            // Any family or role missing from the scope forces a replan; for example, needing
            // reserved {a, b} under a scope reserving only {a} throws.
            if (needed.Affected.Any(family =>
                    !scope.Affected.Contains(family))
                || needed.Reserved.Any(family =>
                    !scope.Reserved.Contains(family))
                || needed.Roles.Any(role => !scope.Roles.Contains(role)))
            {
                throw new PluginTransitionReplanException();
            }
            return;
        }
    }
    private static InvalidOperationException CascadeReentrant() =>
        new("The dependency transition is busy or would retire the calling plugin. Request it after the callback returns.");
    public Task<PluginCatalogSnapshot> ReadCatalogAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(CurrentCatalog);
    }
    public ValueTask<IAsyncDisposable> SubscribeAsync(
        Func<PluginCatalogChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        runState.SubscribeCatalogAsync(callback, cancellationToken);

    private PluginCatalogSnapshot CurrentCatalog => runState.Catalog;
    private void CatalogSourceChanged(object? sender, EventArgs args)
    {
        if (Startup != null)
        {
            RefreshCatalog();
        }
    }
    private async ValueTask PublicationChangedAsync(CancellationToken cancellationToken)
    {
        var next = await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        lock (viewGate)
        {
            // Only a strictly newer revision is kept, so a slow read returning an older snapshot
            // cannot overwrite a newer one.
            if (next.Revision > published.Revision)
            {
                published = next;
            }
        }
        if (Startup != null)
        {
            RefreshCatalog();
        }
    }
    private async ValueTask UpgradesChangedAsync(CancellationToken cancellationToken)
    {
        // Serializes upgrade reads so overlapping notifications cannot interleave their per-role
        // listings; the refresh runs after release.
        await upgradeReads.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var switches = ImmutableDictionary.CreateBuilder<string, CoreRoleSwitch>(StringComparer.Ordinal);
            foreach (var roleId in coreRoles.RoleIds)
            {
                var operations = await upgrades.ListAsync(roleId, cancellationToken).ConfigureAwait(false);
                // Roles with no newest switch are left out, and the whole previous map is replaced
                // rather than merged.
                if (CoreRoleSwitch.Newest(roleId, operations) is { } switchValue)
                {
                    switches[roleId] = switchValue;
                }
            }
            lock (viewGate)
            {
                lastSwitches = switches.ToImmutable();
            }
        }
        finally
        {
            upgradeReads.Release();
        }
        if (Startup != null)
        {
            RefreshCatalog();
        }
    }
    private void RecordAttempt(PluginActivationResult result)
    {
        runState.Record(result);
        RefreshCatalog();
    }
    private void SetRequestProgress(IEnumerable<string> pluginIds, bool running)
    {
        lock (viewGate)
        {
            if (running)
            {
                // runningRequests is a set, so marking an id twice has no extra effect, and one
                // stop call clears it.
                runningRequests.UnionWith(pluginIds);
            }
            else
            {
                runningRequests.ExceptWith(pluginIds);
            }
        }
        RefreshCatalog();
    }
}
