/*
 * Applies a profile's entries to the plugin catalog in two phases that share the outcomes,
 * resolved and affected state. PlanAndReconcileAsync scans installed plugins, resolves a candidate
 * for each entry, records incompatible entries in outcomes and publishes the planned declarations
 * on the current operation. It then recaptures the transition scope and throws a replan exception
 * if that scope has changed. Entries still without an outcome become per-family delegates that
 * call ApplyEntryAsync, and these are handed to ReconcileDependentsAsync. ApplyEntryAsync maps
 * each selection, disable or exception to an outcome.
 */
using System.Collections.Immutable;
using System.Linq;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Owns discovery, transactions, generational hosts, and immutable snapshots.</summary>
public sealed partial class PluginManager : IAsyncDisposable, IPluginManager, IPluginManagement, IPluginManagementLifecycle
{
    private sealed partial class ProfileApplication
    {
        internal async Task<ImmutableArray<PluginActivationResult>> PlanAndReconcileAsync(CancellationToken token)
        {
            PluginDiscoverySnapshot plugins = await manager.ScanInstalledAsync(token).ConfigureAwait(false);
            ImmutableDictionary<string, PluginDiscoveredCandidate>.Builder builder = ImmutableDictionary.CreateBuilder<string, PluginDiscoveredCandidate>(StringComparer.Ordinal);
            foreach (ProfileEntry entry in profile.Entries)
            {
                // Entries that already have an outcome keep it and are left out of both the plan
                // and the request delegates below.
                if (outcomes.ContainsKey(entry.Key))
                {
                    continue;
                }

                // Every entry sharing an Id is marked, so a plugin "x" plus an extension "x" gives
                // a count of 2 and both become Incompatible; this also keeps duplicate Ids out of
                // the Id-keyed requests dictionary.
                if (profile.Entries.Count(other => other.Key.Id == entry.Key.Id) != 1)
                {
                    outcomes[entry.Key] = (ProfileEntryOutcome.Incompatible, "A family cannot be requested as both a plugin and an extension.");
                    continue;
                }

                PluginDiscoveredFamily installed = plugins.Families.SingleOrDefault(item => item.PluginId == entry.Key.Id);
                (PluginDiscoveredCandidate candidate, ProfileEntry resolvedEntry) = manager.ResolveProfileCandidate(entry, plugins, resolveNewest);
                // The resolved entry is stored before the kind check, so ApplyEntryAsync receives
                // the resolved entry rather than the raw profile entry.
                resolved[entry.Key] = resolvedEntry;
                if (installed is not null && installed.Candidates.Any(item => item.Manifest.Kind != entry.Key.Kind))
                {
                    outcomes[entry.Key] = (ProfileEntryOutcome.Incompatible, "The installed family kind does not match the profile entry.");
                }
                else
                {
                    // A null declaration plans the family as unselected: a disabled request, no
                    // candidate, or a candidate with any problem all give null.
                    builder[entry.Key.Id] = (!entry.RequestedEnabled || candidate == null || !candidate.Problems.IsEmpty) ? null : candidate;
                }
            }

            ManagerOperation currentOperation = CurrentOperation;
            currentOperation.PlannedDeclarations = builder.ToImmutable();
            // The scope is recaptured over the affected families plus the plan's additional roots.
            // If it differs from the scope captured for the operation, this plan is abandoned by
            // throwing.
            PluginTransitionScope transitionScope = manager.CaptureTransitionScope(affected.Concat(currentOperation.Plan?.AdditionalRoots ?? new HashSet<string>()));
            if (!currentOperation.Scope.EquivalentTo(transitionScope))
            {
                throw new PluginTransitionReplanException();
            }

            // Families found by the scope capture join the affected set before reconciliation
            // starts.
            affected.UnionWith(transitionScope.Affected);
            manager.ValidateTransitionGraph(null);
            Dictionary<string, Func<CancellationToken, Task<ImmutableArray<PluginActivationResult>>>> requests = profile.Entries
                .Where(entry => !outcomes.ContainsKey(entry.Key))
                .ToDictionary(
                    entry => entry.Key.Id,
                    entry => (Func<CancellationToken, Task<ImmutableArray<PluginActivationResult>>>)(entryToken => ApplyEntryAsync(entry.Key, resolved.GetValueOrDefault(entry.Key, entry), entryToken)),
                    StringComparer.Ordinal);
            await manager.ReconcileDependentsAsync(affected, reconciled, attempts, token, requests).ConfigureAwait(false);
            return attempts.ToImmutableArray();
        }

        internal async Task<ImmutableArray<PluginActivationResult>> ApplyEntryAsync(ProfileEntryKey key, ProfileEntry entry, CancellationToken token)
        {
            try
            {
                // Any exception thrown here or below is turned into an outcome by the catch
                // clauses.
                manager.ThrowIfCoreRoleFamily(entry.Key.Id);

                PluginFamilySnapshot current = manager.CurrentCatalog.Families.SingleOrDefault(family => family.PluginId == entry.Key.Id);
                if (ProfileSatisfied(entry, current))
                {
                    // A disabled entry that matches the profile is done. An enabled one must also
                    // have current bindings in a graph built from the selected declarations and
                    // role providers.
                    if (!entry.RequestedEnabled || manager.HasCurrentBindings(current.SelectedCandidate, PluginDependencyGraph.Create(manager.SelectedDeclarations(), manager.RoleProviders())))
                    {
                        outcomes[key] = (ProfileEntryOutcome.AlreadySatisfied, null);
                        return ImmutableArray<PluginActivationResult>.Empty;
                    }
                }

                ImmutableArray<PluginActivationResult> results;
                if (entry.RequestedEnabled)
                {
                    results = await manager.SelectCoreAsync(entry.Key.Id, entry.Selection, enable: true, token).ConfigureAwait(false);
                }
                else
                {
                    // If disabling changes nothing and returns no results, the selection is still
                    // recorded with enable set to false.
                    results = await manager.DisableCoreAsync(entry.Key.Id, token).ConfigureAwait(false);
                    if (results.IsEmpty)
                    {
                        results = await manager.SelectCoreAsync(entry.Key.Id, entry.Selection, enable: false, token).ConfigureAwait(false);
                    }
                }

                PluginActivationResult first = results.FirstOrDefault();
                // Only the first result decides the outcome; a Skipped result gets a fixed
                // diagnostic in place of its own.
                outcomes[key] = (ProfileOutcome(first), (first != null && first.Outcome == PluginActivationOutcome.Skipped) ? "The requested candidate is skipped by the load log." : first?.Diagnostic);
                return results;
            }
            catch (PluginTransitionReplanException)
            {
                // Replan is rethrown without recording an outcome for this entry.
                throw;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // This applies only when this token was cancelled; any other cancellation falls
                // through to the general catch and is recorded as Failed.
                outcomes[key] = (ProfileEntryOutcome.Failed, "Application was cancelled after this entry was admitted; committed effects are retained.");
                throw;
            }
            catch (KeyNotFoundException ex)
            {
                // A missing family or candidate is reported as Missing and yields no results
                // instead of stopping the other entries.
                outcomes[key] = (ProfileEntryOutcome.Missing, ex.Message);
                return ImmutableArray<PluginActivationResult>.Empty;
            }
            catch (Exception ex)
            {
                outcomes[key] = (ProfileEntryOutcome.Failed, ex.GetType().Name + ": " + ex.Message);
                return ImmutableArray<PluginActivationResult>.Empty;
            }
        }
    }
}
