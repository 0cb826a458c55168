/*
 * Imports plugin packages, rescans the installed plugins, prunes the saved catalog, runs automatic
 * fallback recovery during startup, and routes the explicit `IPluginManager` members either to
 * core-role handling or to regular family handling. An import runs inside an admitted operation
 * and always rescans afterwards, so discovery matches whatever the package layer wrote, even when
 * the import threw. Each scan is serialized by `scans`, publishes `discovered` under
 * `planningGate`, then forgets catalog entries whose folders are gone and resyncs shipped
 * profiles. Startup recovery keeps its progress in the current activation plan, retires the
 * running generation before each fallback attempt, and tries the newest retained candidate or the
 * bundled default.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Collections.Immutable;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Plugin;
using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Plugins;

using Taldenix.Agent.Host.Core.Extensions;

public sealed partial class PluginManager : IAsyncDisposable, IPluginManager, IPluginManagement, IPluginManagementLifecycle
{
    /// <summary>
    /// When requested, the imported candidate replaces a loaded copy and that family is reloaded.
    /// </summary>
    public async Task<PluginImportResult> ImportAsync(
            PluginImportRequest request,
            CancellationToken cancellationToken = default)
    {
        // The null check runs before an operation is admitted, so a null request never takes the
        // operation slot.
        ArgumentNullException.ThrowIfNull(request);
        // Set inside the admitted operation and read only after `AdmitOperationAsync` has
        // completed.
        PluginImportResult? result = null;
        // The delegate returns an empty array (see the `return []` at its end), so an import
        // reports no activation results through the operation itself.
        await AdmitOperationAsync(
            ImmutableArray<string>.Empty,
            async token =>
            {
                // User roots are read inside the operation with the operation's own token, so the
                // package layer receives roots taken at the time of admission.
                UserPackageRoots roots = await hostOptions.ReadUserRootsAsync(token).ConfigureAwait(false);
                try
                {
                    // The set collects the candidates of the generations currently hosted, so the
                    // package layer can see which candidates are in use.
                    HashSet<CandidateKey> running = [];
                    foreach (CandidateKey key in generations.Capture().Select(owner => owner.Candidate))
                        running.Add(key);
                    result = await packages.ImportAsync(
                        roots.Plugins,
                        roots.Extensions,
                        hostOptions.BundledRoot,
                        hostOptions.ExtensionBundledRoot,
                        running,
                        request,
                        token).ConfigureAwait(false);
                }
                finally
                {
                    // The rescan uses `CancellationToken.None` and sits in `finally`, so discovery
                    // and the catalog pick up partial writes even when the import throws or is
                    // cancelled.
                    await ScanInstalledAsync(CancellationToken.None).ConfigureAwait(false);
                }
                // Reaching this line means `packages.ImportAsync` returned, so `result` is
                // assigned here.
                CandidateKey? imported = result.Candidate;
                if (imported is not null)
                {
                    // The lookup uses the snapshot just published by the rescan; only candidates
                    // whose manifest declares the Python extension runtime need an environment.
                    PluginManifest? manifest = PythonExtension(imported);
                    if (manifest is not null)
                    {
                        try
                        {
                            // A failed environment setup is reported as
                            // `ExtensionLoadFailedException`; any other exception propagates out
                            // of the import.
                            await python.EnsureAsync(manifest, imported.SourceLocation, token).ConfigureAwait(false);
                        }
                        catch (ExtensionLoadFailedException failure)
                        {
                            try
                            {
                                // The imported source is removed from the extension roots so that
                                // a package without a working environment does not stay installed.
                                await packages.RemoveSourceAsync(
                                    roots.Extensions,
                                    hostOptions.ExtensionBundledRoot,
                                    new PluginSourceRemoval(imported.SourceLocation, false),
                                    CancellationToken.None).ConfigureAwait(false);
                            }
                            finally
                            {
                                // The second rescan, again uncancellable, drops the removed source
                                // from discovery and the catalog.
                                await ScanInstalledAsync(CancellationToken.None).ConfigureAwait(false);
                            }
                            // The result is replaced with no candidate and a single problem coded
                            // "python-environment", so the reload step below is skipped.
                            result = new PluginImportResult(
                                null,
                                null,
                                [],
                                [new PluginDiscoveryProblem(imported.SourceLocation, "python-environment", failure.Failure.Message)]);
                        }
                    }
                }
                return [];
            },
            cancellationToken, false, null, true, default, true).ConfigureAwait(false);
        // The reload runs after the admitted operation has finished, and only when the caller
        // asked for replacement and the import produced a candidate.
        if (request.ReplaceLoaded && result!.Candidate is { } imported) await ReloadImportedAsync(imported, cancellationToken).ConfigureAwait(false);
        return result!;
    }

    /// <summary>
    /// Reloads the regular family when a hosted generation runs exactly this candidate and the
    /// family is not a core role; otherwise it reloads core roles when a published core service
    /// provider uses it, and otherwise does nothing. Failures other than cancellation are logged
    /// and swallowed.
    /// </summary>
    private async Task ReloadImportedAsync(CandidateKey imported, CancellationToken cancellationToken)
    {
        try
        {
            if (generations.Capture().Any(owner => owner.Candidate == imported) && !IsCoreRoleFamily(imported.PluginId))
                await ReloadAsync(imported.PluginId, cancellationToken).ConfigureAwait(false);
            else if ((await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false))
                .CoreServiceProviders.Values.Any(provider => provider.Candidate == imported))
                await coreRoles.ReloadAsync(CoreRoleFactory, providerGeneration, imported, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Import has already updated discovery and the catalog; a failed reload
            // is not reported as an import failure.
            Serilog.Log.ForContext("PluginId", imported.PluginId)
                .Warning(ex, "Imported {PluginId} {Version} replaced a loaded copy that did not reload", imported.PluginId, imported.Version);
        }
    }

    /// <summary>
    /// Returns null when no scan has been published yet, when no discovered candidate has exactly
    /// this key, or when its extension runtime is not Python.
    /// </summary>
    private PluginManifest? PythonExtension(CandidateKey candidate)
    {
        PluginManifest? manifest = Volatile.Read(ref discovered)?.Families
            .SelectMany(family => family.Candidates)
            .FirstOrDefault(found => found.Key == candidate)?.Manifest;
        return manifest?.Extension is
        {
            Runtime: ExtensionRuntimeKind.Python
        }
            ? manifest
            : null;
    }

    /// <summary>
    /// Pairs every profile declared by every discovered candidate with that candidate's plugin id,
    /// then passes the sequence and `rebuild` to the profile store.
    /// </summary>
    private Task SyncShippedProfilesAsync(
        PluginDiscoverySnapshot found,
        bool rebuild,
        CancellationToken cancellationToken)
    {
        IEnumerable<(string PluginId, ShippedProfile Profile)> declared =
            found.Families.SelectMany(family => family.Candidates).SelectMany(
                candidate => candidate.Manifest.Profiles.Select(profile => (candidate.Key.PluginId, profile)));
        // The host default profile is prepended, so it comes first in the sequence, ahead of all
        // plugin-declared profiles.
        return profiles.SyncShippedAsync(
            declared.Prepend((
                "com.dortevel.agent",
                PluginProfiles.HostDefault(coreRoles.Policies.All, options.BundledDefaults, found))),
            rebuild,
            cancellationToken);
    }

    /// <summary>
    /// Scans run one at a time behind `scans`, so two scans never publish or prune at the same
    /// time.
    /// </summary>
    private async Task<PluginDiscoverySnapshot> ScanInstalledAsync(CancellationToken cancellationToken)
    {
        await scans.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        PluginDiscoverySnapshot result = await discovery.ScanAsync(cancellationToken).ConfigureAwait(false);
        // After a cancelled scan nothing is published, so a late result cannot overwrite a newer
        // snapshot.
        cancellationToken.ThrowIfCancellationRequested();
        // The snapshot is written under `planningGate`, so code that plans under that lock sees
        // either the old snapshot or the new one.
        lock (planningGate) Volatile.Write(ref discovered, result);
        // Pruning and profile sync both use the snapshot just published, not a fresh read of
        // `discovered`.
        await ForgetMissingAsync(result, cancellationToken).ConfigureAwait(false);
        await SyncShippedProfilesAsync(result, false, cancellationToken).ConfigureAwait(false);
        return result;
        }
        finally
        {
            // The semaphore is released before the catalog refresh, so the refresh does not hold
            // up the next scan.
            scans.Release();
            // The catalog is refreshed only once `Startup` is set, and it is refreshed even when
            // the scan failed.
            if (Startup is not null) RefreshCatalog();
        }
    }

    /// <summary>
    /// Removes saved candidates that are neither in the scan nor on disk, unless `ForgetRefusal`
    /// gives a reason to keep them; the running set and core roles feed that check.
    /// </summary>
    private async Task ForgetMissingAsync(PluginDiscoverySnapshot found, CancellationToken cancellationToken)
    {
        HashSet<CandidateKey> present = [.. found.Families.SelectMany(family => family.Candidates).Select(candidate => candidate.Key)];
        HashSet<CandidateKey> running = [.. generations.Capture().Select(owner => owner.Candidate)];
        ImmutableArray<CoreRoleSnapshot> roles;
        // The core-role list is read under `activationGate`, so the check works from one
        // consistent catalog view.
        lock (activationGate) roles = CurrentCatalog.CoreRoles;
        // `ToArray` copies the saved candidates because forgetting changes `catalog.Current`
        // during the loop.
        foreach (CandidateKey candidate in catalog.Current.Families
            .SelectMany(family => family.Candidates)
            .Select(saved => saved.Candidate)
            .ToArray())
        {
            // An existing folder keeps the entry even when discovery rejected the candidate, so
            // only vanished folders are forgotten.
            if (present.Contains(candidate) || Directory.Exists(candidate.SourceLocation)) continue;
            if (ForgetRefusal(candidate, roles, false, running.Contains(candidate)) is not null) continue;
            // The log entry is written only when the catalog reports that an entry was actually
            // removed.
            if (await catalog.ForgetCandidateAsync(candidate, cancellationToken).ConfigureAwait(false))
                Serilog.Log.Information(
                    "Plugin candidate {PluginId} {Version} at {SourceLocation} removed from the saved catalog; its folder no longer exists",
                    candidate.PluginId, candidate.Version, candidate.SourceLocation);
        }
    }

    /// <summary>
    /// Runs crash handling as a detached operation owned by the manager; if starting it throws
    /// `ObjectDisposedException`, the crash is dropped and a completed task is returned.
    /// </summary>
    private Task ScheduleCrash(
        PluginHostedGeneration runtime,
        string reason,
        bool afterReady)
    {
        try
        {
            return this.OwnDetachedOperationAsync(
                async _ =>
                {
                    await HandleCrashAsync(runtime, reason, afterReady).ConfigureAwait(false);
                    return true;
                },
                CancellationToken.None);
        }
        catch (ObjectDisposedException)
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Progress is stored per requested candidate in the current activation plan, so a repeated
    /// call resumes with the same attempted set and results; without a plan the progress is fresh
    /// and is not stored.
    /// </summary>
    private async Task<ImmutableArray<PluginActivationResult>> RecoverStartupAsync(
        PluginGenerationFactory factory,
        CandidateKey requested,
        CancellationToken cancellationToken,
        bool useLastSuccessfulSet = false)
    {
        PluginActivationPlan? currentPlan = CurrentActivationPlan;
        PluginRecoveryProgress progress = currentPlan is null
            ? new PluginRecoveryProgress(requested)
            : currentPlan.Recoveries.TryGetValue(requested, out PluginRecoveryProgress? value)
                ? value
                : currentPlan.Recoveries[requested] = new PluginRecoveryProgress(requested);
        // A finished recovery returns a copy of its stored results and tries nothing again.
        if (progress.Complete) return [.. progress.Results];
        List<PluginActivationResult> results = progress.Results;
        HashSet<CandidateKey> attempted = progress.Attempted;
        try
        {
        // Each pass picks at most one candidate and continues only while the factory still allows
        // automatic fallback.
        while (await factory.ReadAutomaticFallbackAsync(cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            SavedPluginFamily family = catalog.Current.Families.Single(family => family.PluginId == requested.PluginId);
            // Recovery stops as soon as the requested candidate is no longer enabled in the saved
            // family.
            if (!family.Candidates.Any(candidate => candidate.Candidate == requested && candidate.Enabled)) break;
            // Each pass rescans, so eligibility reflects the current disk: candidates of this
            // family with no discovery problems.
            PluginDiscoverySnapshot found = await ScanInstalledAsync(cancellationToken).ConfigureAwait(false);
            HashSet<CandidateKey> eligible = found.Families
                .Where(item => item.PluginId == requested.PluginId)
                .SelectMany(item => item.Candidates)
                .Where(item => item.Problems.IsEmpty)
                .Select(item => item.Key)
                .ToHashSet();
            // A retained candidate is opted into fallback, has loaded successfully before, is
            // eligible and has not been tried yet; with `useLastSuccessfulSet` it must also be in
            // the journal's last successful set.
            SavedPluginCandidate[] retained = [.. family.Candidates.Where(candidate => candidate.FallbackOpt
                && candidate.LastSuccessfulLoad is not null
                && eligible.Contains(candidate.Candidate)
                && !attempted.Contains(candidate.Candidate)
                && (!useLastSuccessfulSet || journal.Snapshot.LastSuccessfulCandidates.Contains(candidate.Candidate)))];
            CandidateKey? bundled = options.BundledDefaults
                .FirstOrDefault(bundle => bundle.Candidate.PluginId == requested.PluginId)?.Candidate;
            // The bundled default is dropped when it is the failing candidate itself, is not
            // eligible, or was already tried.
            if (bundled is not null && (bundled == requested || !eligible.Contains(bundled) || attempted.Contains(bundled)))
                bundled = null;
            CandidateKey selected;
            if (retained.Length > 0)
            {
                // The newest last successful load wins. Example: if A and B both loaded at 10:00
                // and C at 09:00, A and B tie; A is chosen only if it is the family's last
                // successful candidate, otherwise the result is FallbackBlocked.
                DateTimeOffset? newest = retained.Max(candidate => candidate.LastSuccessfulLoad);
                CandidateKey[] newestCandidates = [.. retained.Where(candidate => candidate.LastSuccessfulLoad == newest).Select(candidate => candidate.Candidate)];
                CandidateKey? marked = newestCandidates.Length == 1
                    ? newestCandidates[0]
                    : newestCandidates.SingleOrDefault(candidate => candidate == family.LastSuccessfulCandidate);
                if (marked is null)
                {
                    results.Add(new PluginActivationResult(
                        requested, PluginActivationOutcome.FallbackBlocked,
                        "Equally recent fallback candidates require explicit selection."));
                    break;
                }
                selected = marked;
            }
            else if (bundled is not null)
                selected = bundled;
            else
                break;

            // Every current generation of the family must finish retiring before another candidate
            // is loaded; one that does not retire blocks the fallback.
            bool retired = true;
            foreach (PluginHostedGeneration generation in BeginFamilyRetirement(
                requested.PluginId,
                null))
            {
                if (!await generations.WaitForRetirementAsync(generation, cancellationToken).ConfigureAwait(false))
                {
                    retired = false;
                    break;
                }
            }
            if (!retired)
            {
                results.Add(new PluginActivationResult(
                    requested, PluginActivationOutcome.FallbackBlocked,
                    "The previous generation has not completed retirement; no fallback was started."));
                break;
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Fallback permission, enablement and opt-in are checked again because the retirement
            // wait is asynchronous and the settings can change during it.
            if (!await factory.ReadAutomaticFallbackAsync(cancellationToken).ConfigureAwait(false)) break;
            SavedPluginFamily currentFamily = catalog.Current.Families
                .Single(item => item.PluginId == requested.PluginId);
            if (!currentFamily.Candidates.Any(candidate => candidate.Candidate == requested && candidate.Enabled)) break;
            // A retained pick that lost its opt-in is skipped without being marked attempted; the
            // next pass filters it out because it no longer qualifies.
            if (selected != bundled && !currentFamily.Candidates.Any(candidate =>
                candidate.Candidate == selected && candidate.FallbackOpt)) continue;
            PluginActivationResult result = await LoadSelectedAsync(factory, selected, cancellationToken, null, false).ConfigureAwait(false);
            // The selected candidate is recorded so that no later pass or resumed call tries it
            // again.
            attempted.Add(selected);
            results.Add(result);
            // The loop continues only after StartupFailed or Skipped; any other outcome, success
            // included, ends the recovery.
            if (result.Outcome is not (
                PluginActivationOutcome.StartupFailed or
                PluginActivationOutcome.Skipped)) break;
        }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (PluginTransitionReplanException) { throw; }
        catch (Exception ex)
        { results.Add(new PluginActivationResult(requested, PluginActivationOutcome.DependencyBlocked,
            $"Fallback preparation failed {Taldenix.Agent.Host.Core.ExceptionLogText.Cause(ex)}")); }
        // The progress is marked complete after a break or after a failure recorded as
        // DependencyBlocked, but not when cancellation or a replan exception propagates, so those
        // cases can resume later.
        progress.Complete = true;
        return [.. results];
    }

    /// <summary>
    /// Regular family changes go through `ExternalAsync`, which rejects core-role families.
    /// </summary>
    Task<ImmutableArray<PluginActivationResult>> IPluginManager.SelectAsync(
        string pluginId, CandidateSelection selection, CancellationToken cancellationToken) =>
        ExternalAsync(pluginId, () => SelectAsync(pluginId, selection, cancellationToken));

    Task<InstalledSelection> IPluginManager.SelectInstalledAsync(
        CandidateKey candidate, CancellationToken cancellationToken)
    {
        // Core-role families cannot be selected this way; the check throws before any selection
        // work begins.
        ThrowIfCoreRoleFamily(candidate.PluginId);
        return SelectInstalledAsync(candidate, cancellationToken);
    }

    /// <summary>
    /// Enabling a core-role family goes to core enablement, which requires an explicit selection.
    /// </summary>
    Task<ImmutableArray<PluginActivationResult>> IPluginManager.EnableAsync(
        string pluginId, CandidateSelection selection, CancellationToken cancellationToken)
        => IsCoreRoleFamily(pluginId)
            ? EnableCoreCandidateAsync(pluginId, selection, cancellationToken)
            : EnableAsync(pluginId, selection, cancellationToken);

    Task<ImmutableArray<PluginActivationResult>> IPluginManager.DisableAsync(
        string pluginId, CancellationToken cancellationToken) =>
        ExternalAsync(pluginId, () => DisableAsync(pluginId, cancellationToken));

    Task IPluginManager.SetFallbackCandidateAsync(
        CandidateKey candidate, bool fallback, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        return IsCoreRoleFamily(candidate.PluginId)
            ? SetCoreFallbackAsync(candidate, fallback, cancellationToken)
            : SetFallbackCandidateAsync(candidate, fallback, cancellationToken);
    }

    /// <summary>
    /// Failures are logged with the candidate and the requested flag, then rethrown; cancellation
    /// is neither logged nor wrapped.
    /// </summary>
    private async Task SetCoreFallbackAsync(
        CandidateKey candidate, bool fallback, CancellationToken cancellationToken)
    {
        try { await coreEnablement!.SetFallbackAsync(candidate, fallback, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Serilog.Log.ForContext("PluginId", candidate.PluginId)
                .Error(ex, "Setting fallback of core candidate {PluginId} {Version} to {Fallback} failed",
                    candidate.PluginId, candidate.Version, fallback);
            throw;
        }
    }

    Task<ImmutableArray<PluginActivationResult>> IPluginManager.ReloadAsync(
        string pluginId, CancellationToken cancellationToken) =>
        ExternalAsync(pluginId, () => ReloadAsync(pluginId, cancellationToken));

    Task<ImmutableArray<PluginActivationResult>> IPluginManager.RetryAsync(
        CandidateKey candidate, CancellationToken cancellationToken) =>
        ExternalAsync(candidate.PluginId, () => RetryAsync(candidate, cancellationToken));

    Task IPluginManager.ClearLoadLogAsync(CancellationToken cancellationToken) =>
        ClearLoadLogAsync(cancellationToken);

    Task IPluginManager.ReleaseBlockedCandidateAsync(
        CandidateKey candidate, CancellationToken cancellationToken) =>
        ReleaseBlockedCandidateAsync(candidate, cancellationToken);

    /// <summary>
    /// Core-role selection and bundled fallback both use the current generation factory, which
    /// throws until the manager has attached to the renderer.
    /// </summary>
    Task<Guid?> IPluginManager.SelectCoreRoleAsync(
        string roleId, CandidateKey candidate, CancellationToken cancellationToken) =>
        coreRoles.SelectAsync(CoreRoleFactory, providerGeneration, roleId, candidate, cancellationToken);

    Task<Guid?> IPluginManager.UseBundledCoreRoleAsync(string roleId, CancellationToken cancellationToken) =>
        coreRoles.UseBundledAsync(CoreRoleFactory, providerGeneration, roleId, cancellationToken);

    /// <summary>
    /// Throws `ObjectDisposedException` after disposal; otherwise returns the attached factory,
    /// read under `activationGate`, or throws `InvalidOperationException` while no factory has been
    /// attached yet.
    /// </summary>
    private PluginGenerationFactory CoreRoleFactory
    {
        get
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed), this);
            lock (activationGate)
                return generationFactory ??
                    throw new InvalidOperationException("Plugin management has not attached to the renderer yet.");
        }
    }

    /// <summary>
    /// This method is not async, so the core-role check throws directly to the caller before any
    /// task is created and before `change` runs.
    /// </summary>
    private Task<ImmutableArray<PluginActivationResult>> ExternalAsync(
        string pluginId, Func<Task<ImmutableArray<PluginActivationResult>>> change)
    {
        ThrowIfCoreRoleFamily(pluginId);
        return change();
    }

    private async Task<ImmutableArray<PluginActivationResult>> EnableCoreCandidateAsync(
        string pluginId, CandidateSelection selection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // Core candidates are enabled only by an exact version and source, so any selection mode
        // other than Explicit is rejected.
        if (selection.Mode != CandidateSelectionMode.Explicit)
            throw new ArgumentException("A core-role candidate is enabled by its exact version and source.", nameof(selection));
        // The selection is resolved with a null third argument and passed to core enablement; the
        // call returns no activation results.
        await coreEnablement.EnableAsync(PluginSelectionResolver.Resolve(pluginId, selection, null), cancellationToken).ConfigureAwait(false);
        return [];
    }

    /// <summary>
    /// Forwards the lifecycle call to the private startup preparation.
    /// </summary>
    Task IPluginManagementLifecycle.PrepareStartupAsync(CancellationToken cancellationToken) =>
        PrepareStartupAsync(cancellationToken);
}
