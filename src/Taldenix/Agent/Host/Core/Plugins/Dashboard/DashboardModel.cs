/*
 * Turns a plugin catalog snapshot and the current publication into the ordered, immutable list of
 * rows the dashboard shows. Core roles come first, in catalog order, followed by feature and
 * extension families sorted by name. Each row gets its display name, origin label, status light,
 * optional note and progress text, an optional settings page, and a newest-first list of alternate
 * candidates. Family rows and core-role rows take separate paths: FamilyLight and RoleLight pick
 * the light, and SwitchStep supplies the in-progress text used by both RoleLight and Latest.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Plugins.Views;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins.Dashboard;

/// <summary>
/// Pure mapping functions with no state, so From can be called again with each new snapshot.
/// </summary>
public static class DashboardModel
{
    /// <summary>
    /// Origin label given to any candidate the host options report as user installed; other
    /// candidates get a null origin.
    /// </summary>
    public const string UserInstalled = "User installed";

    /// <summary>
    /// Maps one-to-one onto the control's light states; any value outside the five named ones falls
    /// back to Off.
    /// </summary>
    public static StatusLightState LightState(ModuleLight light) => light switch
    {
        ModuleLight.Active => StatusLightState.Active,
        ModuleLight.Off => StatusLightState.Off,
        ModuleLight.Failed => StatusLightState.Failed,
        ModuleLight.Fallback => StatusLightState.Fallback,
        ModuleLight.Busy => StatusLightState.Busy,
        _ => StatusLightState.Off,
    };

    public static ImmutableArray<DashboardModule> From(
        PluginCatalogSnapshot catalog,
        PluginPublication publication,
        PluginHostOptions paths)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(publication);
        ArgumentNullException.ThrowIfNull(paths);

        // Default (uninitialized) immutable arrays are treated as empty throughout, because
        // enumerating a default ImmutableArray throws.
        var blocked = new HashSet<CandidateKey>(
            catalog.BlockedCandidates.IsDefault ? [] : catalog.BlockedCandidates);
        // Core roles keep the order the catalog gives them.
        var core = catalog.CoreRoles.IsDefault
            ? []
            : catalog.CoreRoles.Select(role => Role(role, publication, blocked));
        // Families sort case-insensitively by display name, with the ordinal Id as tie-breaker, so
        // rows with equal names still keep a stable order.
        IEnumerable<DashboardModule> features = catalog.Families.IsDefault
            ? []
            : catalog.Families
                .Select(family => Family(family, publication, paths))
                .OrderBy(module => module.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(module => module.Id, StringComparer.Ordinal);
        // ToArray yields a fresh array that nothing else holds, so wrapping it without a copy
        // keeps the result immutable.
        return ImmutableCollectionsMarshal.AsImmutableArray(core.Concat(features).ToArray());
    }

    private static DashboardModule Family(
        PluginFamilySnapshot family,
        PluginPublication publication,
        PluginHostOptions paths)
    {
        var selected = family.SelectedCandidate;
        var running = family.ActiveGeneration?.Candidate;
        // Matched against the selected candidate, not the running one, because FamilyLight uses it
        // to check whether the selected candidate's own last start failed.
        var chosen = family.Candidates.FirstOrDefault(item => item.Candidate == selected);
        var (light, note, progress) = FamilyLight(family, selected, running, chosen);
        // Display name comes from the first non-blank name found, checking the running candidate,
        // then the selected one, then every candidate in order, and finally the plugin id.
        var available = new[] { running, selected }
            .OfType<CandidateKey>()
            .Select(key => family.Candidates.FirstOrDefault(item => item.Candidate == key)?.DisplayName)
            .Concat(family.Candidates.Select(item => item.DisplayName))
            .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text))
            ?? family.PluginId;
        // Origin describes the running candidate when there is one, otherwise the selected one;
        // the origin stays null when neither exists.
        var shown = running ?? selected;
        return new DashboardModule(
            family.PluginId,
            family.Kind == FeatureKind.Extension ? DashboardGroup.Extension : DashboardGroup.Feature,
            available,
            running,
            shown is null ? null : Origin(paths.IsUserInstalled(shown)),
            family.Runtime,
            light,
            note,
            progress,
            true,
            SettingsPage(publication, running),
            new ShownList<DashboardAlternate>(
                family.Candidates
                    .Where(item => item.Installed && item.Candidate != running)
                    .OrderByDescending(item => item.Candidate, PluginList.NewestFirst.Instance)
                    .Select(item =>
                    {
                        // Parsed as (failed outcome) || quarantined, so a quarantined last load
                        // marks the alternate even when it has no recorded attempt.
                        bool failedLastStart = item.LastAttempt?.Outcome is { } outcome
                            && PluginList.IsFailedOutcome(outcome)
                            || item.LastLoad?.Status is PluginLoadStatus.Quarantined;
                        return new DashboardAlternate(
                            item.Candidate,
                            Origin(paths.IsUserInstalled(item.Candidate)),
                            failedLastStart);
                    })),
            null);
    }

    private static (ModuleLight Light, string? Note, string? Progress) FamilyLight(
        PluginFamilySnapshot family,
        CandidateKey? selected,
        CandidateKey? running,
        PluginCandidateSnapshot? chosen)
    {
        // A family the user has not enabled is always Off, whatever its progress or failure state.
        if (!family.RequestedEnabled)
        {
            return (ModuleLight.Off, null, null);
        }
        var generations = family.Progress.Generations.IsDefault
            ? []
            : family.Progress.Generations;
        // Any pending request or live generation makes the row Busy; "loading…" wins over
        // "stopping…" when both phases are present.
        if (family.Progress.RequestInProgress || !generations.IsEmpty)
        {
            string? phase = generations.Any(item => item.Phase == PluginGenerationPhase.Loading)
                ? "loading…"
                : generations.Any(item => item.Phase == PluginGenerationPhase.Stopping)
                    ? "stopping…"
                    : null;
            return (ModuleLight.Busy, null, phase);
        }
        if (running is not null)
        {
            // With running 1.2 and selected 1.3, the row shows Fallback with the note "v1.3 failed
            // to load".
            return running == selected
                ? (ModuleLight.Active, null, null)
                : (ModuleLight.Fallback, selected is null ? null : $"v{selected.Version} failed to load", null);
        }
        // A start that failed on the chosen candidate while the family is disabled for that same
        // reason shows as Failed, with the failure's detail, since nothing is running.
        if (chosen?.LastAttempt?.Outcome == PluginActivationOutcome.StartupFailed
            && family.DisabledReason == PluginDisabledReason.Failed)
        {
            return (ModuleLight.Failed, family.DisabledDetail, null);
        }
        // Other failure reasons also show Failed; quarantine gets a fixed message in place of the
        // detail text.
        if (family.DisabledReason is { } reason && PluginList.IsFailure(reason))
        {
            return (
                ModuleLight.Failed,
                reason == PluginDisabledReason.Quarantined
                    ? "Quarantined after repeated crashes"
                    : family.DisabledDetail,
                null);
        }
        // Enabled, not running and not failed, so the row shows Busy with no note or progress.
        return (ModuleLight.Busy, null, null);
    }

    private static DashboardModule Role(
        CoreRoleSnapshot role,
        PluginPublication publication,
        HashSet<CandidateKey> blocked)
    {
        var running = role.Running?.Candidate;
        // For roles, the candidate snapshot is the running one; display name and origin describe
        // what is actually loaded.
        var chosen = role.Candidates.FirstOrDefault(item => item.Candidate == running);
        var (light, note, progress) = RoleLight(role, running);
        return new DashboardModule(
            role.RoleId,
            DashboardGroup.Core,
            chosen is { DisplayName.Length: > 0 } ? chosen.DisplayName : CoreRoleNames.Display(role.RoleId),
            running,
            Origin(chosen?.IsUserInstalled == true),
            null,
            light,
            note,
            progress,
            false,
            SettingsPage(publication, running),
            new ShownList<DashboardAlternate>(
                role.Candidates
                    .Where(item => item.Candidate != running)
                    .OrderByDescending(item => item.Candidate, PluginList.NewestFirst.Instance)
                    .Select(item => new DashboardAlternate(
                        item.Candidate,
                        Origin(item.IsUserInstalled),
                        item.FailedLastStart)
                    {
                        CanRelease = item.Candidate == role.Selected
                            && blocked.Contains(item.Candidate),
                    })),
            running is null || role.LastSwitch is null
                ? null
                : Latest(role.LastSwitch, running));
    }

    private static DashboardSwitch Latest(CoreRoleSwitch last, CandidateKey running)
    {
        // A switch with no requested candidate was set off by a different module, so the text
        // describes that module's switch rather than a version.
        string requested = last.Requested is null
            ? "another module's switch"
            : "v" + last.Requested.Version;
        string? detail = last.Diagnostic?.Message;
        string? step = SwitchStep(last, running);
        // An unfinished phase is reported as Busy with its step, e.g. "Switching to v2.1:
        // swapping…", before the settled phases are considered.
        if (step is not null)
        {
            return new DashboardSwitch(
                ModuleLight.Busy,
                last.Requested is null ? $"Moving with {requested}: {step}" : $"Switching to {requested}: {step}",
                null);
        }
        // Settled phases: Committed is Active, Recovered is Fallback (e.g. requested 2.1, running
        // 2.0 gives "v2.1 rolled back to v2.0"), Rejected is refused, and any other phase reads as
        // a failure.
        return last.Phase switch
        {
            CoreUpgradePhase.Committed => new DashboardSwitch(
                ModuleLight.Active,
                last.Requested is null ? $"Moved with {requested}" : $"Switched to {requested}",
                null),
            CoreUpgradePhase.Recovered => new DashboardSwitch(
                ModuleLight.Fallback,
                last.Requested is null ? $"Rolled back with {requested}" : $"{requested} rolled back to v{running.Version}",
                detail),
            CoreUpgradePhase.Rejected => new DashboardSwitch(
                ModuleLight.Failed,
                "Refused: " + requested,
                detail),
            _ => new DashboardSwitch(
                ModuleLight.Failed,
                last.Requested is null ? $"Failed with {requested}" : requested + " failed",
                detail),
        };
    }

    private static (ModuleLight Light, string? Note, string? Progress) RoleLight(
        CoreRoleSnapshot role,
        CandidateKey? running)
    {
        // A core role with nothing running is always Failed.
        if (running is null)
        {
            return (ModuleLight.Failed, "Not running", null);
        }
        var last = role.LastSwitch;
        // The in-progress step goes into the progress text, not the note, so the row still reads
        // as Busy.
        if (last is not null && SwitchStep(last, running) is { } step)
        {
            return (ModuleLight.Busy, null, step);
        }
        // Only a recovery whose requested candidate differs from the running one counts as a
        // rollback; recovering onto the requested candidate itself does not.
        bool rolledBack = last?.Phase == CoreUpgradePhase.Recovered && last.Requested is not null
            && last.Requested != running;
        // The running reason must match this exact sentence to count as a fallback; any other
        // wording reads as Active.
        if (rolledBack || role.RunningReason == "The selected provider failed to load; the previous provider is running.")
        {
            // Without a rollback, the note names the last requested candidate, or else the role's
            // selected one; the note stays null when both are absent.
            var candidate = rolledBack ? last!.Requested : last?.Requested ?? role.Selected;
            return (ModuleLight.Fallback, candidate is null ? null : $"v{candidate.Version} failed its health check", null);
        }
        return (ModuleLight.Active, null, null);
    }

    /// <summary>
    /// Returns null for settled phases, which is how callers tell a finished switch from one still
    /// in progress.
    /// </summary>
    private static string? SwitchStep(CoreRoleSwitch last, CandidateKey running) => last.Phase switch
    {
        CoreUpgradePhase.Accepted or CoreUpgradePhase.Validating or CoreUpgradePhase.Preparing => "checking…",
        CoreUpgradePhase.WaitingForSafePoint => "waiting for the turn to end…",
        CoreUpgradePhase.RetiringDependents or CoreUpgradePhase.RetiringTarget
            or CoreUpgradePhase.Activating => "swapping…",
        CoreUpgradePhase.CheckingHealth => "checking health…",
        CoreUpgradePhase.Recovering => last.Requested == running ? "restoring…" : "restoring v" + running.Version + "…",
        _ => null,
    };

    private static string? Origin(bool userInstalled)
    {
        return userInstalled ? UserInstalled : null;
    }

    private static PluginSettingsPageSurface? SettingsPage(PluginPublication publication, CandidateKey? running)
    {
        // Only the running candidate's published generation is consulted, and only its first
        // settings page is used; the result is null when nothing runs, nothing is published, or
        // there are no pages.
        return running is not null
            && publication.Generations.TryGetValue(running.PluginId, out var published)
            && !published.SettingsPages.IsDefaultOrEmpty
                ? published.SettingsPages[0]
                : null;
    }
}

/// <summary>
/// One dashboard row as built by DashboardModel: Runtime is null and CanSwitch false for core
/// roles, while LatestSwitch is set only for core roles that are running and have a recorded
/// switch.
/// </summary>
public sealed record DashboardModule(
    string Id,
    DashboardGroup Group,
    string Name,
    CandidateKey? Running,
    string? Origin,
    ExtensionRuntimeKind? Runtime,
    ModuleLight Light,
    string? Note,
    string? Progress,
    bool CanSwitch,
    PluginSettingsPageSurface? SettingsPage,
    ShownList<DashboardAlternate> Alternates,
    DashboardSwitch? LatestSwitch);
