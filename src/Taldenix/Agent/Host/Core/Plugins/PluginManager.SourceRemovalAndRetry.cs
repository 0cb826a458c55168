/*
 * Handles four plugin operations: removing an installed source folder, forgetting a saved core
 * candidate, retrying or reloading a core candidate, and finishing startup. Removal and forgetting
 * first rescan installed sources. They then check the candidate or source under activationGate
 * against core roles, discovered families and live generations, and refuse with
 * InvalidOperationException. Removal also reserves every affected plugin family until it has
 * removed the folder, dropped catalog and python entries, rescanned and, if asked, deleted data.
 * Retry and reload check the saved catalog and hand off to activation or selection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Host.Core.Plugins;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed partial class PluginManager :
    IAsyncDisposable,
    IPluginManager,
    IPluginManagement,
    IPluginManagementLifecycle
{
    public async Task<ImmutableArray<PluginActivationResult>> RemoveSourceAsync(
        PluginSourceRemoval request,
        CancellationToken token)
    {
        // Rescanning before taking the lock makes CurrentCatalog and Discovered reflect the disk
        // when the refusal checks run.
        await ScanInstalledAsync(token).ConfigureAwait(false);
        // Stays null if the method throws before acquisition, so the outer finally disposes only a
        // reservation that was actually taken.
        IDisposable? reservation = null;
        string[] families = [];
        PluginManifest[] removedManifests = [];
        try
        {
            lock (activationGate)
            {
                // Paths are normalized with GetFullPath and compared ordinally, so spellings of
                // the same folder that normalize alike match. A core role whose selected provider
                // lives in this source blocks removal.
                var dependent = CurrentCatalog.CoreRoles.FirstOrDefault(role => string.Equals(
                    Path.GetFullPath(role.Selected.SourceLocation),
                    Path.GetFullPath(request.SourceLocation),
                    StringComparison.Ordinal));
                if (dependent is not null)
                {
                    throw new InvalidOperationException(
                        $"This source holds the selected provider of {dependent.RoleId}. Choose another provider before removing it.");
                }

                // Collects plugin ids with a candidate in this source from both the saved catalog
                // and the discovered set. Union removes duplicates and the result is sorted
                // ordinally, e.g. catalog [b, a] with discovered [a, c] gives [a, b, c].
                families = CurrentCatalog.Families
                    .Where(family => family.Candidates.Any(version => string.Equals(
                        Path.GetFullPath(version.Candidate.SourceLocation),
                        Path.GetFullPath(request.SourceLocation),
                        StringComparison.Ordinal)))
                    .Select(family => family.PluginId)
                    .Union((Discovered?.Families ?? ImmutableArray<PluginDiscoveredFamily>.Empty)
                        .Where(family => family.Candidates.Any(item => string.Equals(
                            Path.GetFullPath(item.Key.SourceLocation),
                            Path.GetFullPath(request.SourceLocation),
                            StringComparison.Ordinal)))
                        .Select(family => family.PluginId), StringComparer.Ordinal)
                    .Order(StringComparer.Ordinal)
                    .ToArray();
                // A null result from TryAcquire means a family is busy, so removal is refused. The
                // reservation covers every later step, including the rescan and data deletion.
                reservation = reservations.TryAcquire(families) ??
                    throw new InvalidOperationException("The package's plugin family is busy. Complete its transition before removing the source.");
                // A live generation still owned by a candidate from this source must be retired
                // first.
                if (generations.Capture().Any(owner => string.Equals(
                    Path.GetFullPath(owner.Candidate.SourceLocation),
                    Path.GetFullPath(request.SourceLocation),
                    StringComparison.Ordinal)))
                {
                    throw new InvalidOperationException("Disable the plugin or enable another candidate and complete retirement before removing this source.");
                }
            }

            try
            {
                // Awaited outside the lock; it can throw to refuse a source that may not be
                // changed.
                await coreEnablement.RequireSourceMutableAsync(request.SourceLocation, token).ConfigureAwait(false);
                if (!Directory.Exists(request.SourceLocation))
                {
                    Log.Warning(
                        "Plugin source removal refused for {SourceLocation} (families {PluginIds}): the folder no longer exists",
                        request.SourceLocation,
                        families);
                    throw new InvalidOperationException($"{request.SourceLocation} is no longer installed, so there is nothing to remove.");
                }

                var roots = await hostOptions.ReadUserRootsAsync(token).ConfigureAwait(false);
                // Compares the source's parent directory with the normalized extensions root by
                // exact string equality. When they differ, the plugins roots are used for removal.
                var extensions = Path.GetDirectoryName(request.SourceLocation) ==
                    Path.GetFullPath(roots.Extensions);
                // Manifests are captured before the folder is removed because the final rescan
                // drops them, and data deletion still needs them.
                removedManifests = (Volatile.Read(in discovered)?.Families ?? ImmutableArray<PluginDiscoveredFamily>.Empty)
                    .SelectMany(family => family.Candidates)
                    .Where(candidate => string.Equals(
                        Path.GetFullPath(candidate.Key.SourceLocation),
                        Path.GetFullPath(request.SourceLocation),
                        StringComparison.Ordinal))
                    .Select(candidate => candidate.Manifest)
                    .ToArray();
                // Keeps only manifests whose id still has a family in the saved catalog; their
                // python entries are removed once the folder is gone.
                var remainingFamilies = removedManifests
                    .Where(manifest => CurrentCatalog.Families.Any(family => family.PluginId == manifest.Id))
                    .ToArray();
                await packages.RemoveSourceAsync(
                    extensions ? roots.Extensions : roots.Plugins,
                    extensions ? hostOptions.ExtensionBundledRoot : hostOptions.BundledRoot,
                    request,
                    token).ConfigureAwait(false);
                foreach (var manifest in remainingFamilies) python.Remove(manifest.Id, manifest.Version);
                // Collects every saved candidate key pointing at this source so each can be
                // forgotten after the files are removed.
                var entries = catalog.Current.Families.SelectMany(family => family.Candidates)
                    .Select(candidate => candidate.Candidate)
                    .Where(key => string.Equals(
                        Path.GetFullPath(key.SourceLocation),
                        request.SourceLocation,
                        StringComparison.Ordinal))
                    .ToArray();
                // A failure is logged and rethrown, leaving later entries unforgotten;
                // cancellation propagates without this log.
                foreach (var candidate in entries) try
                {
                    await catalog.ForgetCandidateAsync(candidate, token).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    Log.ForContext("PluginId", candidate.PluginId).ForContext("Operation", "RemoveSource")
                        .Error(exception, "Plugin source {SourceLocation} was removed, but its saved entry {Version} could not be forgotten",
                            request.SourceLocation, candidate.Version);
                    throw;
                }
                Log.Information("Plugin source {SourceLocation} removed with {Count} saved entries (families {PluginIds})",
                    request.SourceLocation, entries.Length, families);
            }
            finally
            {
                // Uses CancellationToken.None so the rescan still runs after a failure or caller
                // cancellation, keeping discovered state in step with the disk.
                await ScanInstalledAsync(CancellationToken.None).ConfigureAwait(false);
            }

            // Runs after the rescan while the reservation is still held, using the families and
            // manifests captured before removal.
            if (request.DeleteData) await DeleteRemovedDataAsync(families, removedManifests, token).ConfigureAwait(false);
            return ImmutableArray<PluginActivationResult>.Empty;
        }
        finally { reservation?.Dispose(); }
    }

    public async Task<ImmutableArray<PluginActivationResult>> ForgetCoreCandidateAsync(
        CandidateKey candidate,
        CancellationToken cancellationToken)
    {
        // Rescan and the mutability check happen before the lock; the mutability check may throw
        // to refuse.
        await ScanInstalledAsync(cancellationToken).ConfigureAwait(false);
        await coreEnablement.RequireSourceMutableAsync(candidate.SourceLocation, cancellationToken).ConfigureAwait(false);
        string? refused;
        lock (activationGate)
        {
            var sourceExists = Directory.Exists(candidate.SourceLocation);
            // The presence flag is true if discovery still lists this exact candidate or its
            // folder exists. A live generation owning it is passed separately. A non-null result
            // is the refusal message.
            refused = ForgetRefusal(
                candidate,
                CurrentCatalog.CoreRoles,
                Discovered?.Families.Any(family => family.Candidates.Any(item => item.Key == candidate)) == true || sourceExists,
                generations.Capture().Any(owner => owner.Candidate == candidate));
        }

        if (refused is not null)
        {
            Log.Warning(
                "Forgetting plugin candidate {PluginId} {Version} at {SourceLocation} refused: {Reason}",
                candidate.PluginId,
                candidate.Version,
                candidate.SourceLocation,
                refused);
            throw new InvalidOperationException(refused);
        }

        // The result tells whether a saved entry was actually removed. Both outcomes only log and
        // return an empty result.
        var removed = await catalog.ForgetCandidateAsync(candidate, cancellationToken).ConfigureAwait(false);
        Log.Information(
            removed
                ? "Plugin candidate {PluginId} {Version} at {SourceLocation} removed from the saved catalog; its folder no longer exists"
                : "Plugin candidate {PluginId} {Version} at {SourceLocation} was not in the saved catalog; nothing to forget",
            candidate.PluginId,
            candidate.Version,
            candidate.SourceLocation);
        return ImmutableArray<PluginActivationResult>.Empty;
    }

    public async Task<ImmutableArray<PluginActivationResult>> RetryCoreCandidateAsync(
        CandidateKey candidate,
        CancellationToken cancellationToken)
    {
        // SingleOrDefault throws if the family has more than one enabled candidate. A missing
        // family or no enabled candidate leaves saved null, which then fails the equality check
        // below.
        var family = catalog.Current.Families.FirstOrDefault(item => item.PluginId == candidate.PluginId);
        var saved = family?.Candidates.SingleOrDefault(item => item.Enabled);
        if (saved?.Candidate != candidate)
        {
            throw new InvalidOperationException("Retry requires the exact currently requested enabled candidate.");
        }

        // Activation is driven by plugin id, so it acts on the saved enabled entry just verified
        // to equal the requested key.
        return await ActivateSavedEnabledAsync(candidate.PluginId, cancellationToken, true)
            .ConfigureAwait(false);
    }

    public async Task<ImmutableArray<PluginActivationResult>> ReloadCoreCandidateAsync(
        CandidateKey candidate,
        CancellationToken cancellationToken,
        bool select = false)
    {
        // enabled is true when the candidate's family has any enabled saved candidate. It is false
        // when the family is absent. That state is passed on to selection of the installed
        // candidate.
        var enabled = catalog.Current.Families.SingleOrDefault(item => item.PluginId == candidate.PluginId)?
            .Candidates.Any(item => item.Enabled) == true;
        return await SelectInstalledCoreAsync(candidate, enabled, cancellationToken).ConfigureAwait(false);
    }

    public Task<ImmutableArray<PluginActivationResult>> CompleteStartupAsync(CancellationToken cancellationToken) =>
        RunTransitionAsync(
            ImmutableArray<string>.Empty,
            false,
            ImmutableArray<string>.Empty,
            true,
            default,
            true,
            async token =>
            {
                // Does nothing in core-only mode or when the journal's recorded startup run
                // differs from the current run. If no startup is recorded, null never equals the
                // run id, so the step is skipped.
                if (options.CoreOnly || journal.Snapshot.Startup?.RunId != generations.RunId)
                {
                    return ImmutableArray<PluginActivationResult>.Empty;
                }

                // Journal and run id are captured before awaiting so completion is recorded
                // against the values that passed the check.
                var startupJournal = journal;
                var runId = generations.RunId;
                var published = await publication.GetSnapshotAsync(token).ConfigureAwait(false);
                // Records the candidate of each published generation, sorted ordinally by plugin
                // id so the list order is stable.
                await startupJournal.CompleteStartupAsync(
                    runId,
                    [.. published.Generations.Values
                        .OrderBy(item => item.Candidate.PluginId, StringComparer.Ordinal)
                        .Select(item => item.Candidate)],
                    token).ConfigureAwait(false);
                return ImmutableArray<PluginActivationResult>.Empty;
            },
            cancellationToken);
}
