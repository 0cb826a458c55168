/*
 * Brings one plugin family's saved, enabled candidate into service and removes user-installed
 * copies that duplicate a bundled version. Activation first reuses any result already in the
 * current activation plan. It then refuses to load under Core-only safe start, an unloadable load
 * log or Core-only recovery for this run. Next it rescans discovery, inspects the candidate,
 * checks the transition graph and dependents, waits for older generations to retire and only then
 * loads it. The duplicate cleanup reads the cached discovery snapshot and deletes each user copy
 * whose id and version also sit directly under the bundled root, unless the family's selection
 * resolves to it.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Plugin;
using Serilog;

#nullable enable
namespace Taldenix.Agent.Host.Core.Plugins
{
  /// <summary>Reconciles discovery state with an atomic plugin generation set and retirement queue.</summary>
  public sealed partial class PluginManager : IAsyncDisposable, IPluginManager, IPluginManagement, IPluginManagementLifecycle
  {
    /// <summary>
    /// Returns an empty array for a core role family or when no enabled candidate is saved.
    /// Otherwise the candidate's own result comes first, followed by the startup recovery results
    /// whenever it reports Loaded.
    /// </summary>
    public async Task<ImmutableArray<PluginActivationResult>> ActivateSavedEnabledAsync(string pluginId, CancellationToken cancellationToken, bool retry)
    {
      if (this.IsCoreRoleFamily(pluginId))
        return ImmutableArray<PluginActivationResult>.Empty;
      // SingleOrDefault throws when a family has two enabled candidates, and this happens outside
      // the try, so the exception reaches the caller.
      SavedPluginCandidate? family = this.catalog.Current.Families.FirstOrDefault(item => item.PluginId == pluginId)?.Candidates.SingleOrDefault(candidate => candidate.Enabled);
      if (family == null)
        return ImmutableArray<PluginActivationResult>.Empty;
      // The enabled flag is persisted with CancellationToken.None, so a cancelled caller cannot
      // leave the run state cleared but the session setting unsaved.
      if (this.runState.ClearSelfDisabled(pluginId))
        await this.generationFactory.Sessions.SetPluginFamilyEnabledAsync(pluginId, true, CancellationToken.None).ConfigureAwait(false);
      CandidateKey candidate = family.Candidate;
      PluginGenerationFactory memberFactory = this.generationFactory;
      // A null plan yields false through ?? false, so loading falls through to the full path below
      // instead of reusing a planned result.
      if (this.CurrentActivationPlan?.Loads.TryGetValue(candidate, out PluginActivationResult? ring0) ?? false)
      {
        if (ring0.Outcome is PluginActivationOutcome.Loaded)
          return [ring0, .. await this.RecoverStartupAsync(memberFactory, candidate, cancellationToken, false).ConfigureAwait(false)];
        return [ring0];
      }
      try
      {
        if (this.options.CoreOnly)
          return [new PluginActivationResult(candidate, PluginActivationOutcome.Failed, "Plugin loading is suppressed by explicit Core-only safe start.", [new PluginDiscoveryProblem(candidate.SourceLocation, "core-only", "Restart without Core-only safe start to load plugins.")])];
        if (!this.journal.Snapshot.CanLoad)
          return [new PluginActivationResult(candidate, PluginActivationOutcome.Rejected, "The load log is unavailable; clear it before loading plugins.")];
        PluginStartupProgress? startup = this.journal.Snapshot.Startup;
        // A Core-only recovery record only blocks loading when its RunId matches this run's; a
        // record left by an earlier run does not.
        if (startup != null && startup.Level == PluginStartupRecoveryLevel.CoreOnly && startup.RunId == this.generations.RunId)
          return [new PluginActivationResult(candidate, PluginActivationOutcome.Failed, "Plugin loading is suppressed by automatic Core-only recovery.", [new PluginDiscoveryProblem(candidate.SourceLocation, "recovery-core-only", "Clear the load log or complete this recovery and restart normally to load plugins.")])];
        // Discovery is rescanned here rather than read from the cached snapshot. SingleOrDefault
        // throws on two matching keys, which the general catch turns into Rejected.
        PluginDiscoveredCandidate? discovered = (await this.ScanInstalledAsync(cancellationToken).ConfigureAwait(false)).Families.SelectMany(item => item.Candidates).SingleOrDefault(item => item.Key == candidate);
        if (discovered == null)
          return [new PluginActivationResult(candidate, PluginActivationOutcome.Failed, "The requested candidate is missing or unavailable in plugin discovery.", [new PluginDiscoveryProblem(candidate.SourceLocation, "candidate-unavailable", "The requested candidate is not currently discoverable.")])];
        if (!discovered.Problems.IsEmpty)
          return [new PluginActivationResult(candidate, PluginActivationOutcome.Failed, "The requested candidate failed discovery validation.", discovered.Problems)];
        // The revision is taken before the awaits below, so BeginFamilyRetirement is handed the
        // state seen before inspection.
        PluginTransitionRevision preRevision = this.CaptureTransitionRevision(pluginId);
        PluginPreparedCandidate prepared = await this.InspectCandidateAsync(memberFactory, candidate, cancellationToken, true).ConfigureAwait(false);
        // The graph is validated against the manifest from inspection, not the one from the
        // rescan, with an empty problem list.
        this.ValidateTransitionGraph(new PluginDiscoveredCandidate(candidate, prepared.Inspection.Manifest, ImmutableArray<PluginDiscoveryProblem>.Empty));
        await this.PreflightDependentClosureAsync(prepared, cancellationToken).ConfigureAwait(false);
        PluginHostedGeneration[] old = this.BeginFamilyRetirement(pluginId, preRevision);
        for (int i = 0; i < old.Length; ++i)
        {
          // Retirements are awaited in order; the first one not completed ends the call, so no
          // replacement runs beside a live generation.
          if (!await this.generations.WaitForRetirementAsync(old[i], cancellationToken).ConfigureAwait(false))
            return [new PluginActivationResult(candidate, PluginActivationOutcome.RetirementIncomplete, "The prior generation has not completed retirement; no replacement was started.")];
        }
        // Last cancellation check before loading starts.
        cancellationToken.ThrowIfCancellationRequested();
        PluginActivationResult loaded = await this.LoadSelectedAsync(memberFactory, candidate, cancellationToken, prepared, retry).ConfigureAwait(false);
        if (loaded.Outcome is PluginActivationOutcome.Loaded)
          return [loaded, .. await this.RecoverStartupAsync(memberFactory, candidate, cancellationToken, false).ConfigureAwait(false)];
        return [loaded];
      }
      catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
      {
        // Rethrown only when the caller's own token fired; a cancellation from any other source
        // falls through to the general catch and becomes Rejected.
        throw;
      }
      catch (PluginTransitionReplanException)
      {
        // Left for the caller to handle, rather than reported as a result.
        throw;
      }
      catch (PluginDependencyBlockedException ex)
      {
        return [new PluginActivationResult(candidate, PluginActivationOutcome.DependencyBlocked, ex.Message, ex.Problems)];
      }
      catch (PluginPreflightException ex)
      {
        // Preflight problems are logged under the "Reload" label before being returned as a Failed
        // result.
        PluginPreflightException.Log(candidate, ex.Problems, "Reload");
        return [new PluginActivationResult(candidate, PluginActivationOutcome.Failed, ex.Message, ex.Problems)];
      }
      catch (Exception ex)
      {
        return [new PluginActivationResult(candidate, PluginActivationOutcome.Rejected, "Reload preparation failed " + ExceptionLogText.Cause(ex))];
      }
    }

    /// <summary>
    /// Does nothing until a discovery snapshot exists. Removal failures are logged per duplicate,
    /// so one failure does not stop the rest, while cancellation still propagates.
    /// </summary>
    private async Task MigrateDuplicateUserInstallsAsync(CancellationToken cancellationToken)
    {
      PluginDiscoverySnapshot? discovered = this.Discovered;
      if (discovered == null)
        return;
      // Normalised so it compares with GetDirectoryName, which returns no trailing separator: a
      // root of "/opt/plugins/" becomes "/opt/plugins" and matches a candidate at
      // "/opt/plugins/foo". The comparison is ordinal and case-sensitive.
      string bundledRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(this.hostOptions.BundledRoot));
      PluginDiscoveredCandidate[] all = discovered.Families.SelectMany(family => family.Candidates).ToArray();
      // A key counts as a duplicate when it is user-installed and some candidate with the same id
      // and version lives directly under the bundled root.
      CandidateKey[] duplicates = all.Select(item => item.Key).Where(key => this.hostOptions.IsUserInstalled(key) && all.Any(other => other.Key.PluginId == key.PluginId && other.Key.Version == key.Version && Path.GetDirectoryName(other.Key.SourceLocation) == bundledRoot)).ToArray();
      foreach (CandidateKey duplicate in duplicates)
      {
        SavedPluginFamily? family = this.catalog.CurrentOrNull?.Families.FirstOrDefault(item => item.PluginId == duplicate.PluginId);
        // When the saved selection resolves to this exact user copy, it is kept, because removing
        // it would delete the selected version.
        if (family != null && PluginSelectionResolver.Resolve(family.PluginId, family.Selection, family.LastResolvedBundled) == duplicate)
        {
          Log.ForContext("PluginId", duplicate.PluginId, false).Warning("User-installed duplicate {PluginId} {Version} at {SourceLocation} stays: it is the selected version", duplicate.PluginId, duplicate.Version, duplicate.SourceLocation);
          continue;
        }
        try
        {
          await this.RemoveSourceAsync(new PluginSourceRemoval(duplicate.SourceLocation, false), cancellationToken).ConfigureAwait(false);
          Log.ForContext("PluginId", duplicate.PluginId, false).Information("Removed user-installed {PluginId} {Version} at {SourceLocation}: the bundled copy of the same version wins", duplicate.PluginId, duplicate.Version, duplicate.SourceLocation);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
          Log.ForContext("PluginId", duplicate.PluginId, false).Warning(ex, "User-installed duplicate {PluginId} {Version} at {SourceLocation} was not removed", duplicate.PluginId, duplicate.Version, duplicate.SourceLocation);
        }
      }
    }
  }
}
