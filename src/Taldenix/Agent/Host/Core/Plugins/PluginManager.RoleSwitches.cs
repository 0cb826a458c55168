/*
 * Applies a feature profile and replaces a communication plugin while keeping plugin roles
 * exclusive. ApplyProfileAsync first projects the enabled manifests the profile would leave and
 * rejects a role conflict. It then switches Core roles one at a time and applies the entries as a
 * batch. A failed entry or role switch restores the entries to the catalog captured before the
 * apply, then switches the recorded roles back in reverse order. ReplaceCommunicationAsync checks
 * the requested build against current role holders before running the caller's write and
 * reactivating the family.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Plugin;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed partial class PluginManager : IAsyncDisposable, IPluginManager, IPluginManagement, IPluginManagementLifecycle
{
    public async Task<ProfileApplyResult> ApplyProfileAsync(FeatureProfile profile, bool callback,
        HashSet<string>? callerFamilies, CancellationToken token)
    {
        var snapshot = await ScanInstalledAsync(token).ConfigureAwait(false);
        // Builds a projection of the end state, keyed ordinally by plugin id, starting from what
        // is enabled now.
        var manifests = EnabledManifests(snapshot).ToDictionary(manifest => manifest.Id, StringComparer.Ordinal);
        foreach (var entry in profile.Entries)
        {
            // Each entry first drops its plugin from the projection. A disabled entry stays
            // removed, an enabled one takes the candidate the profile would resolve, and an
            // enabled entry that resolves to nothing also ends up absent.
            manifests.Remove(entry.Key.Id);
            if (!entry.RequestedEnabled) continue;
            var candidate = ResolveProfileCandidate(entry, snapshot, allowReplacements: true).Candidate;
            if (candidate is not null) manifests[entry.Key.Id] = candidate.Manifest;
        }
        PluginRoles.Holders(manifests.Values, out var roleHolders);
        if (!roleHolders.IsEmpty)
        {
            // Only the first conflicting pair is reported. The check runs before any role switch
            // or entry change, so a rejected profile leaves nothing to restore.
            var (held, holder) = roleHolders[0];
            throw new PluginRoleHeldException(held.Name, holder.Name, held.PluginRole!);
        }
        var published = await publication.GetSnapshotAsync(token).ConfigureAwait(false);
        var providers = published.CoreServiceProviders;
        // This catalog is captured before any change; RestoreEntry compares against it.
        var before = CurrentCatalog;
        var roleProviders = new List<(string RoleId, CandidateKey Key)>();
        var skippedRoles = new List<string>();
        string? roleFailure = null;
        if (profile.Roles.Count > 0)
        {
            var roleSnapshot = await ScanInstalledAsync(token).ConfigureAwait(false);
            foreach (var role in profile.Roles)
            {
                if (!providers.ContainsKey(role.RoleId))
                {
                    // The mapping belongs to a Core whose providers are absent in this build.
                    skippedRoles.Add(role.RoleId);
                    continue;
                }
                // The filter lets a cancellation of this token propagate. Any other exception,
                // including a cancellation from another source, becomes the role failure.
                try
                {
                    var provider = ResolveRoleProvider(role, roleSnapshot)
                        ?? throw new InvalidOperationException(
                            $"No installed build of {role.PluginId} provides {role.RoleId}.");
                    // Sequential and abort-on-failure, so a later switch never mixes
                    // with an earlier one.
                    var phase = await coreRoles.SwitchAsync(CoreRoleFactory, providerGeneration,
                        role.RoleId, provider, token).ConfigureAwait(false);
                    if (phase is not CoreUpgradePhase.Committed)
                    {
                        roleFailure =
                            $"The switch of {role.RoleId} to {provider.PluginId} {provider.Version} ended as {phase}.";
                        break;
                    }
                    // A role is recorded only when its previously published provider exists and
                    // differs. For example, if roles A then B are switched and B fails, only A is
                    // recorded for the reverse loop.
                    var previous = providers.GetValueOrDefault(role.RoleId)?.Candidate;
                    if (previous is not null && previous != provider)
                        roleProviders.Add((role.RoleId, previous));
                }
                catch (Exception exception) when (exception is not OperationCanceledException ||
                    !token.IsCancellationRequested)
                {
                    roleFailure = $"The switch of {role.RoleId} to {role.PluginId} failed: {exception.Message}";
                    break;
                }
            }
        }
        // A role that could not be switched skips the batch: applying the entries
        // anyway would leave the node half-applied under a restore the caller
        // reverses as a whole.
        var entryResult = roleFailure is not null
            ? new ProfileApplyResult(profile.Id, profile.Revision,
                [.. profile.Entries.Select(NotReached)], before, false)
            : await ApplyProfileBatchAsync(profile, callback, callerFamilies, true, token).ConfigureAwait(false);
        // A partially applied profile is never observable: one failed operation
        // returns the whole profile to its state before the apply. SkippedRoles is
        // applied state, not a failure, so it survives the restore.
        if (entryResult.Cancelled || (roleFailure is null && entryResult.Entries
            .All(entry => entry.Outcome is ProfileEntryOutcome.Applied or ProfileEntryOutcome.AlreadySatisfied)))
            return entryResult with { SkippedRoles = skippedRoles };

        // Entries first, then roles back in reverse switch order.
        var any = true;
        // This is the catalog after the failed apply. An entry whose current enabled candidate
        // already matches the earlier state needs no restore.
        var after = CurrentCatalog;
        // OfType drops the null results, leaving only plugins whose enabled build changed.
        var entries = profile.Entries.Select(RestoreEntry).OfType<ProfileEntry>().ToImmutableArray();
        // After a role failure no entry was applied, so only the recorded role switches are
        // undone.
        if (roleFailure is null && !entries.IsEmpty)
        {
            // Roles are emptied so this batch reapplies entries only.
            var restored = await ApplyProfileBatchAsync(profile with
            {
                Entries = entries,
                Roles = Array.Empty<ProfileRoleEntry>()
            }, callback, callerFamilies, false, token).ConfigureAwait(false);
            any = restored.Entries.All(entry => entry.Outcome
                is ProfileEntryOutcome.Applied or ProfileEntryOutcome.AlreadySatisfied);
        }
        // A role that failed to switch was never recorded, so the restore covers
        // only the switches that actually moved state.
        for (var i = roleProviders.Count - 1; i >= 0; i--)
        {
            var (roleId, key) = roleProviders[i];
            try
            {
                // Walking the list backwards undoes the switches in reverse order, which matters
                // when several roles moved.
                if (await coreRoles.SwitchAsync(CoreRoleFactory, providerGeneration,
                        roleId, key, token).ConfigureAwait(false) is not CoreUpgradePhase.Committed)
                    any = false;
            }
            catch (Exception exception) when (exception is not OperationCanceledException ||
                !token.IsCancellationRequested)
            {
                Log.Warning(
                    "Profile {ProfileId} could not switch {RoleId} back to {PluginId} {Version}: {ErrorDetails}",
                    profile.Id, roleId, key.PluginId, key.Version, LiveDiagnostics.ExceptionText(exception));
                any = false;
            }
        }
        if (!any)
            Log.Error("Profile {ProfileId} failed and was not returned in full to its state before the apply", profile.Id);
        // The result keeps the outcomes of the original apply but reports the catalog after the
        // restore, and whether every restore step succeeded.
        return entryResult with { Catalog = CurrentCatalog, RolledBack = any, SkippedRoles = skippedRoles };

        // Builds an entry that pins the plugin back to the enabled, installed candidate it had
        // before the apply, or returns null when nothing needs restoring.
        ProfileEntry? RestoreEntry(ProfileEntry entry)
        {
            var family = before.Families.SingleOrDefault(item => string.Equals(item.PluginId, entry.Key.Id, StringComparison.Ordinal));
            // A plugin that had no enabled installed candidate before yields null and gets no
            // restore entry.
            var candidate = family?.Candidates.FirstOrDefault(item => item.Enabled && item.Installed);
            if (candidate is null)
                return null;
            var current = after.Families.SingleOrDefault(item => string.Equals(item.PluginId, entry.Key.Id, StringComparison.Ordinal))
                ?.Candidates.FirstOrDefault(item => item.Enabled);
            if (current is not null && current.Candidate.Equals(candidate.Candidate))
                return null;
            // An explicit version and source location stops candidate resolution from picking a
            // different build during the restore.
            return new ProfileEntry(entry.Key, true, new CandidateSelection(CandidateSelectionMode.Explicit, candidate.Candidate.Version, candidate.Candidate.SourceLocation));
        }

        // Marks every entry as failed when a role switch aborted the apply, with the role failure
        // appended to the message.
        ProfileEntryResult NotReached(ProfileEntry entry) => new(entry,
            ProfileEntryOutcome.Failed, null, $"Not applied: a plugin role in the same profile could not be switched first. {roleFailure}");
    }

    public async Task<ImmutableArray<PluginActivationResult>> ReplaceCommunicationAsync(string pluginId,
        CandidateKey requested, bool enable, Func<CancellationToken, Task<CandidateKey>> write,
        CancellationToken cancellationToken)
    {
        // The role check runs only when the family will be or already is enabled; a disabled
        // family cannot hold a role.
        if (enable || (catalog.Current.Families.SingleOrDefault(family =>
            string.Equals(family.PluginId, pluginId, StringComparison.Ordinal)) is { } existing && existing.Candidates.Any(candidate => candidate.Enabled)))
        {
            var snapshot = await ScanInstalledAsync(cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if more than one scanned candidate matches both the id and
            // the requested key.
            var newlyInstalled = snapshot.Families.SelectMany(family => family.Candidates)
                .SingleOrDefault(candidate => string.Equals(candidate.Manifest.Id, pluginId, StringComparison.Ordinal)
                    && candidate.Key.Equals(requested))?.Manifest;
            if (newlyInstalled is not null)
            {
                // If the requested build is not yet installed, nothing is found and the check is
                // skipped.
                var holder = PluginRoles.HolderFor(newlyInstalled, EnabledManifests(snapshot));
                if (holder is not null)
                    throw new PluginRoleHeldException(newlyInstalled.Name, holder.Name, newlyInstalled.PluginRole!);
            }
        }
        // An explicit replacement also supersedes a previous policy disable.
        runState.ClearSelfDisabled(pluginId);
        // The caller's write performs the replacement and returns the key it settled on.
        var key = await write(cancellationToken).ConfigureAwait(false);
        if (key is null) throw new KeyNotFoundException("No installed or previously resolved Core-designated bundled candidate is available.");
        // Single throws if the family is absent after the write. A family with no enabled
        // candidate returns an empty result and is not activated.
        if (!catalog.Current.Families.Single(item => item.PluginId == pluginId).Candidates.Any(item => item.Enabled))
            return ImmutableArray<PluginActivationResult>.Empty;
        // The enabled flag is persisted only when enabling is requested; otherwise the family is
        // reactivated under its existing saved state.
        if (enable) await generationFactory.Sessions.SetPluginFamilyEnabledAsync(pluginId, true).ConfigureAwait(false);
        return await ActivateSavedEnabledAsync(pluginId, cancellationToken, false).ConfigureAwait(false);
    }
}
