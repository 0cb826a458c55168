/*
 * Installs a plugin package for a conversation and reports the result as a receipt or a later
 * session message. InstallAsync imports the package and checks it against the catalog. It may ask
 * the person to confirm, then either selects an ordinary plugin at once or parks the install in
 * the shared waiting store. ReleaseAsync takes a parked entry and runs RunReleaseAsync on the
 * runtime gate, which selects the plugin or submits a core upgrade. Wherever a parked or refused
 * install gives up, RemoveImportedAsync takes back the imported copy, and EnqueueAsync carries the
 * outcome text to the requesting session.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Installs plugins a session asks for, and puts back only what that same request installed.</summary>
internal sealed class PluginInstalls(
    IPluginManager manager,
    ICoreSessions sessions,
    CoreSettings settings,
    PendingPrompts prompts,
    PluginGenerationRegistry generations,
    CoreUpgradeRequests upgrades,
    PluginGenerationFactory factory,
    PluginPublicationState publication,
    PluginRuntimeOperations runtime,
    PluginCatalog catalog,
    PluginGenerationLifetime caller,
    WaitingPluginInstalls waiting)
{
    /// <summary>
    /// Returns Failed receipts for a worker session, a failed import, catalog problems or a
    /// declined confirmation. The waiting path returns an Installed receipt whose real outcome
    /// arrives later as a message. Otherwise the outcome of SelectOrdinaryAsync is mapped to a
    /// receipt.
    /// </summary>
    internal async Task<PluginInstallReceipt> InstallAsync(
        ConversationCommandSource source,
        PluginInstallRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(request);

        // A fresh id for each call; every receipt carries it, and a waiting entry stores it so
        // ReleaseAsync can look the entry up later.
        var installId = Guid.NewGuid();
        var session = await sessions.GetSessionAsync(source.Owner.Id, cancellationToken).ConfigureAwait(false);
        // A null session passes this check; only a Worker session is refused, and that happens
        // before anything is imported, so there is nothing to take back.
        if (session is not null && session.Kind == ConversationKind.Worker)
            return new PluginInstallReceipt(installId, PluginInstallState.Failed, string.Empty, null,
                "Only a session can install a plugin; ask your parent session.");

        // The import runs with ReplaceLoaded off; moving to the new build is left to the selection
        // or core upgrade steps further down.
        var imported = await manager.ImportAsync(new PluginImportRequest(request.PackagePath) { ReplaceLoaded = false },
            cancellationToken).ConfigureAwait(false);
        var candidate = imported.Candidate;
        // Without a candidate there is no plugin id and no imported copy, so this returns before
        // the try block that removes copies on cancellation. The import problems are joined with
        // spaces.
        if (candidate is null)
            return new PluginInstallReceipt(installId, PluginInstallState.Failed, string.Empty, null,
                string.Join(" ", imported.Problems.Select(problem => problem.Message)));
        var pluginId = candidate.PluginId;
        var version = candidate.Version;
        // roleId stays null for an ordinary plugin and is set only when a core role currently runs
        // this plugin; a non-null value later sends the install to the waiting path.
        string roleId = null;
        string displayName;
        CandidateKey provider;

        // From here a cancellation takes the imported copy back with it.
        try
        {
        var catalogSnapshot = await manager.ReadCatalogAsync(cancellationToken).ConfigureAwait(false);
        var requested = catalogSnapshot.Families.FirstOrDefault(item => item.PluginId == pluginId);
        // Core roles that either list this plugin among their candidates or are running it; a
        // default CoreRoles array counts as no roles.
        var coreRoles = catalogSnapshot.CoreRoles.IsDefault
            ? [] : catalogSnapshot.CoreRoles.Where(role =>
                role.Candidates.Any(item => item.Candidate.PluginId == pluginId)
                || role.Running?.Candidate.PluginId == pluginId).ToArray();
        // A catalog family supplies its family name; otherwise the matching core-role candidate's
        // display name is used, falling back to the plugin id.
        displayName = requested is null
            ? coreRoles.SelectMany(role => role.Candidates)
                .FirstOrDefault(item => item.Candidate == candidate)?.DisplayName ?? pluginId
            : PluginFamilyName.Of(requested);
        // Only the requested candidate's diagnostics describe this request; without them, the
        // problems found at its source location do.
        var errors = requested?.Candidates.FirstOrDefault(item => item.Candidate == candidate)?.Problems
            ?? [.. catalogSnapshot.Problems.Where(problem =>
                problem.SourceLocation == candidate.SourceLocation)];
        // Fails when the candidate has problems, or when it is neither a family nor known to any
        // core role. For example, with requested null, no core roles and no errors, the message
        // ends with "it is not in the plugin catalog."
        if (!errors.IsDefaultOrEmpty || (requested is null && coreRoles.Length == 0))
            return new PluginInstallReceipt(installId, PluginInstallState.Failed, pluginId, version,
                $"{displayName} {version} cannot load in this app: " + (errors.IsDefaultOrEmpty
                    ? "it is not in the plugin catalog."
                    : string.Join(" ", errors.Select(problem => problem.Message))));

        // For a family, the provider is the active generation's candidate; when nothing is active
        // it is null and no confirmation is asked.
        if (requested is not null)
            provider = requested.ActiveGeneration?.Candidate;
        else
        {
            // Only a role actually running this plugin can be switched. coreRoles is non-empty
            // here because the check above already returned otherwise, so First cannot throw.
            var running = coreRoles.FirstOrDefault(role => role.Running?.Candidate.PluginId == pluginId);
            if (running is null)
            {
                var held = coreRoles.First();
                return new PluginInstallReceipt(installId, PluginInstallState.Installed, pluginId, version,
                    $"{pluginId} {version} is installed. {held.RoleId} runs {Provider(held.Running?.Candidate)}, "
                    + "so nothing was switched.");
            }
            // Setting roleId makes this install wait below instead of selecting at once.
            roleId = running.RoleId;
            provider = running.Running.Candidate;
        }

        // Replacing a running build asks the person first when the settings say so.
        if (provider is not null && await settings.ReadAskForCoreUpgradeAsync(cancellationToken)
                .ConfigureAwait(false)
            && !await ConfirmAsync(source, session, displayName, provider.Version, version, cancellationToken)
                .ConfigureAwait(false))
        {
            // Removal uses CancellationToken.None so a late cancellation of the request cannot
            // leave the copy half removed; the removal text ends the receipt.
            var removal = await RemoveImportedAsync(candidate, CancellationToken.None).ConfigureAwait(false);
            return new PluginInstallReceipt(installId, PluginInstallState.Failed, pluginId, version,
                $"The person declined replacing {displayName} {provider.Version} with {version}. {removal}");
        }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's own cancellation reaches here. The removal is queued on the
            // runtime gate without being awaited, so the rethrow is not delayed.
            RemoveDetached(candidate);
            throw;
        }

        // A core role, or a plugin the requesting generation reloads, waits to be released.
        if (roleId is not null || generations.Reloads(caller, pluginId))
            return await WaitAsync(new WaitingPluginInstall(installId, source, candidate, provider, roleId),
                displayName).ConfigureAwait(false);

        // Select and activate write the catalog and settings one stage at a time; finish both
        // together however long the copying takes, as startup publication does.
        var outcome = await PluginDetachedWork.Run(() =>
            SelectOrdinaryAsync(candidate, CancellationToken.None)).ConfigureAwait(false);

        // Running, Installed and Failed become matching receipts; any other state becomes a Failed
        // receipt that also says which version runs now.
        return outcome.State switch
        {
            PluginInstallState.Running => new PluginInstallReceipt(installId, PluginInstallState.Running,
                pluginId, version, pluginId + " " + version + " is running."),
            PluginInstallState.Installed => new PluginInstallReceipt(installId, PluginInstallState.Installed,
                pluginId, version,
                $"{pluginId} {version} is installed and selected. {displayName} is turned off, so it stays off; turn it on to run {version}."),
            PluginInstallState.Failed => new PluginInstallReceipt(installId, PluginInstallState.Failed,
                pluginId, version, outcome.Detail),
            _ => new PluginInstallReceipt(installId, PluginInstallState.Failed, pluginId, version,
                $"{pluginId} {version} did not load: "
                + $"{Clause(outcome.Detail)}. {RunsNow(pluginId, outcome.RunningVersion)}")
        };
    }

    /// <summary>Releases a waiting install; its work runs on the runtime gate and reports as a message.</summary>
    internal Task ReleaseAsync(ConversationCommandSource source, Guid installId, CancellationToken cancellationToken)
    {
        // A cancelled token throws before any entry is taken, so the waiting install stays stored.
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        // When no matching entry is found, the call does nothing and still completes.
        var entry = waiting.TryTake(installId, source);
        // The task returned by RunAsync is not awaited; RunReleaseAsync delivers the outcome
        // itself as a session message.
        if (entry is not null)
            try
            {
                // The runtime gate queues behind work already running, so the receipt leaves at
                // once instead of waiting that work out.
                runtime.RunAsync(stopping => RunReleaseAsync(entry, stopping), CancellationToken.None);
            }
            catch (ObjectDisposedException)
            {
                // A runtime that is already disposed refuses the work, and the release is only
                // logged.
                caller.Logger.Information(
                    "The waiting install of {PluginId} {Version} was not released: the app is closing",
                    entry.Candidate.PluginId, entry.Candidate.Version);
            }
        // Completes at once whether or not an entry was found; callers learn the outcome only
        // through the enqueued message.
        return Task.CompletedTask;
    }

    /// <summary>Reports installs that runtime shutdown dropped; a core role's imported copy is removed.</summary>
    internal async Task<bool> DropLostAsync(ImmutableArray<WaitingPluginInstall> lost, CancellationToken stopping)
    {
        // Cancellation is checked before each entry, so once stopping fires the remaining entries
        // get no message.
        foreach (var entry in lost)
        {
            stopping.ThrowIfCancellationRequested();
            var text = $"Plugin install of {entry.Candidate.PluginId} {entry.Candidate.Version} "
                + "was dropped because Build Tool stopped.";
            // Only core-role entries lose their imported copy; an ordinary entry's copy is left in
            // place.
            if (entry.RoleId is not null)
            {
                var removal = await RemoveImportedAsync(entry.Candidate, stopping).ConfigureAwait(false);
                text += " " + removal;
            }
            await EnqueueAsync(entry.Source, text, stopping).ConfigureAwait(false);
        }
        return true;
    }

    /// <summary>
    /// Holds the install until it is released; a later install replaces the held one, whose end is
    /// reported on the runtime gate, queued behind any call already running.
    /// </summary>
    private async Task<PluginInstallReceipt> WaitAsync(WaitingPluginInstall entry, string name)
    {
        var candidate = entry.Candidate;
        // A store that refuses the entry is treated like a runtime stop. The message and the
        // core-role removal match DropLostAsync, but the text returns in the receipt instead of
        // being enqueued.
        if (!waiting.TryStore(entry, out var replaced))
        {
            var text = $"Plugin install of {candidate.PluginId} {candidate.Version} "
                + "was dropped because Build Tool stopped.";
            if (entry.RoleId is not null)
            {
                var removal = await RemoveImportedAsync(candidate, CancellationToken.None)
                    .ConfigureAwait(false);
                text += " " + removal;
            }
            return new PluginInstallReceipt(entry.Id, PluginInstallState.Failed, candidate.PluginId,
                candidate.Version, text);
        }
        // The store hands back an earlier entry it displaced; that entry's requester is told on
        // the runtime gate, without awaiting it.
        if (replaced is not null)
            try
            {
                runtime.RunAsync(stopping => DropReplacedAsync(replaced, candidate, stopping),
                    CancellationToken.None);
            }
            catch (ObjectDisposedException)
            {
                caller.Logger.Information(
                    "The replaced install of {PluginId} {Version} was not reported: the app is closing",
                    replaced.Candidate.PluginId, replaced.Candidate.Version);
            }
        // Installed here means parked; with no running build the text reads "replaces nothing".
        return new PluginInstallReceipt(entry.Id, PluginInstallState.Installed,
            candidate.PluginId, candidate.Version,
            $"{name} {candidate.Version} is installed and replaces {entry.Running?.Version ?? "nothing"} once this run ends. "
            + "The outcome arrives as a message.");
    }

    /// <summary>
    /// Tells the earlier requester that a newer install displaced theirs, and removes the earlier
    /// core-role copy only when it lives in a different folder.
    /// </summary>
    private async Task<bool> DropReplacedAsync(WaitingPluginInstall earlier, CandidateKey later,
        CancellationToken stopping)
    {
        var text = $"Plugin install of {earlier.Candidate.PluginId} {earlier.Candidate.Version} "
            + $"was replaced by a later install of {later.Version}.";
        // For example, two imports from the same folder share one SourceLocation, so the earlier
        // copy is kept for the later entry.
        if (earlier.RoleId is not null && earlier.Candidate.SourceLocation != later.SourceLocation)
        {
            // An unchanged folder is the same copy with the same content; its removal belongs to
            // the install still waiting for it, not to this one.
            var removal = await RemoveImportedAsync(earlier.Candidate, stopping).ConfigureAwait(false);
            text += " " + removal;
        }
        await EnqueueAsync(earlier.Source, text, stopping).ConfigureAwait(false);
        return true;
    }

    /// <summary>Runs a released install: an ordinary plugin is selected, a core role is switched.</summary>
    private async Task<bool> RunReleaseAsync(WaitingPluginInstall entry, CancellationToken stopping)
    {
        var candidate = entry.Candidate;
        var pluginId = candidate.PluginId;
        var version = candidate.Version;
        // The ordinary branch mirrors InstallAsync's outcome mapping but reports as a message.
        // Errors other than cancellation become a failure message, while cancellation propagates
        // with no message.
        if (entry.RoleId is null)
        {
            string text;
            try
            {
                var outcome = await PluginDetachedWork.Run(() => SelectOrdinaryAsync(candidate, stopping))
                    .ConfigureAwait(false);
                text = outcome.State switch
                {
                    PluginInstallState.Running => $"Plugin install finished: {pluginId} {version} is running.",
                    PluginInstallState.Installed =>
                        $"Plugin install finished: {pluginId} {version} is installed and selected. "
                        + $"{outcome.Name} is turned off, so it stays off.",
                    PluginInstallState.Failed =>
                        $"Plugin install of {pluginId} {version} was refused: {outcome.Detail}",
                    _ => $"Plugin install of {pluginId} {version} failed: {Clause(outcome.Detail)}. "
                        + RunsNow(pluginId, outcome.RunningVersion)
                };
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                caller.Logger.Warning(error,
                    "The released install of {PluginId} {Version} failed", pluginId, version);
                text = $"Plugin install of {pluginId} {version} failed: {error.Message}";
            }
            await EnqueueAsync(entry.Source, text, stopping).ConfigureAwait(false);
            return true;
        }
        var roleId = entry.RoleId;
        // "nothing" stands in the text when no build was running at the time of the install.
        var previous = entry.Running?.Version ?? "nothing";
        // The publication snapshot is read at release time, so the decision uses what serves the
        // roles now, not what served them at install time.
        var snapshot = await publication.GetSnapshotAsync(stopping).ConfigureAwait(false);
        // Prefers the provider of the recorded role when it is this plugin; otherwise any role
        // this plugin serves. For example, if role X now runs another plugin but role Y runs this
        // one, Y's provider is used.
        var served = snapshot.CoreServiceProviders.TryGetValue(roleId, out var active)
                && active.Candidate.PluginId == pluginId ? active
            : snapshot.CoreServiceProviders.Values.FirstOrDefault(item => item.Candidate.PluginId == pluginId);
        // Candidate equality means the same plugin, version and source, so nothing is switched and
        // nothing is removed.
        if (served?.Candidate == candidate)
        {
            // An identical import: this build already serves the role.
            await EnqueueAsync(entry.Source,
                $"Plugin install finished: {pluginId} {version} already serves {roleId}.",
                stopping).ConfigureAwait(false);
            return true;
        }
        // This plugin serves no role any more; the message names whatever the recorded role now
        // runs.
        if (served is null)
        {
            await EnqueueAsync(entry.Source, $"Plugin install finished: {pluginId} {version} is installed. "
                    + $"{roleId} runs {Provider(
                        snapshot.CoreServiceProviders.GetValueOrDefault(roleId)?.Candidate)}, so nothing was switched.", stopping)
                .ConfigureAwait(false);
            return true;
        }
        CoreUpgradeOperation receipt;
        try
        {
            // Finds the active owner whose generation matches the caller. None found throws here,
            // and SingleOrDefault throws InvalidOperationException on more than one; both become a
            // refusal in the catch below.
            var requester = generations.Capture().SingleOrDefault(owner =>
                owner.Lifetime.GenerationId == caller.GenerationId)
                ?? throw new InvalidOperationException("The requesting generation is not active.");
            // The report's first delegate builds the final text: Committed keeps the copy, and any
            // other phase removes it. A Recovered phase says the role went back to the previous
            // build. The second delegate enqueues that text into the requesting session.
            receipt = await upgrades.SubmitUpgradeAsync(factory, requester, served,
                snapshot.CoreServiceProviders, candidate,
                new CoreUpgradeReport(async (operation, token) =>
                {
                    if (operation.Phase == CoreUpgradePhase.Committed)
                        return $"Plugin install finished: {roleId} now runs {pluginId} {version}.";
                    var detail = operation.Diagnostic?.Message ?? "no diagnostic";
                    // The switch did not commit: the imported copy goes.
                    var removal = await RemoveImportedAsync(candidate, token).ConfigureAwait(false);
                    return operation.Phase == CoreUpgradePhase.Recovered
                        ? $"Plugin install of {pluginId} {version} failed and {roleId} recovered to {previous}: {Clause(detail)}. {removal}"
                        : $"Plugin install of {pluginId} {version} ended as {operation.Phase}: {Clause(detail)}. {roleId} keeps {previous}. {removal}";
                },
                (text, token) => sessions.EnqueueApplicationInputAsync(
                    entry.Source.Owner.Id, text, token)),
                stopping).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Submitting may have stopped before the report was enqueued: the receipt queued here
            // is the only message this install ever gets.
            await RefuseSwitchAsync(entry, error.Message, previous, stopping).ConfigureAwait(false);
            return true;
        }
        // A receipt flagged as refused gets the same removal and refusal message as a submission
        // that threw.
        if (CoreUpgradeRequests.Refused(receipt))
            await RefuseSwitchAsync(entry, receipt.Diagnostic?.Message ?? receipt.Phase.ToString(),
                previous, stopping).ConfigureAwait(false);
        return true;
    }

    /// <summary>A switch that changed nothing: the imported copy goes and the role keeps its build.</summary>
    private async Task RefuseSwitchAsync(WaitingPluginInstall entry, string reason, string previous,
        CancellationToken stopping)
    {
        // Removal runs first so the message can include whether the package was removed.
        var removal = await RemoveImportedAsync(entry.Candidate, stopping).ConfigureAwait(false);
        await EnqueueAsync(entry.Source,
            $"Plugin install of {entry.Candidate.PluginId} {entry.Candidate.Version} was refused: "
            + $"{Clause(reason)}. {entry.RoleId} keeps {previous}. {removal}", stopping).ConfigureAwait(false);
    }

    /// <summary>
    /// Captures the family's selection and its selected candidate before selecting, so a failed
    /// activation can restore them. A held role fails with nothing restored, a disabled plugin
    /// reports Installed, and Loaded or LoadedWithStorageFailure reports Running.
    /// </summary>
    private async Task<OrdinaryOutcome> SelectOrdinaryAsync(CandidateKey candidate,
        CancellationToken cancellationToken)
    {
        var pluginId = candidate.PluginId;
        var family = (await manager.ReadCatalogAsync(cancellationToken).ConfigureAwait(false))
            .Families.FirstOrDefault(item => item.PluginId == pluginId);
        var name = family is null ? pluginId : PluginFamilyName.Of(family);
        var selection = family?.Selection;
        var previousActive = family?.SelectedCandidate;
        // Whether the deployment selected this family is read from the in-memory catalog, not the
        // manager's; it decides how the earlier build is restored.
        var deploymentSelected = catalog.CurrentOrNull?.Families
            .FirstOrDefault(item => item.PluginId == pluginId)?.SelectedByDeployment == true;
        InstalledSelection installed;
        try
        {
            installed = await manager.SelectInstalledAsync(candidate, cancellationToken).ConfigureAwait(false);
        }
        catch (PluginRoleHeldException error)
        {
            return new OrdinaryOutcome(PluginInstallState.Failed, name, error.Message, null);
        }
        // A disabled family has no activation results to check, so the install counts as installed
        // and selected.
        if (!installed.Enabled)
            return new OrdinaryOutcome(PluginInstallState.Installed, name, string.Empty, null);
        var results = installed.Results;
        // A default Results array is treated as no outcome, which ends up as the "no diagnostic"
        // text.
        var outcome = results.IsDefault ? null
            : results.FirstOrDefault(result => result.Candidate == candidate);
        if (outcome?.Outcome is PluginActivationOutcome.Loaded or PluginActivationOutcome.LoadedWithStorageFailure)
            return new OrdinaryOutcome(PluginInstallState.Running, name, string.Empty, candidate.Version);
        // Prefers the diagnostic text, then the activation outcome's name, then "no diagnostic".
        var diagnostic = outcome?.Diagnostic ?? outcome?.Outcome.ToString() ?? "no diagnostic";

        // Put the previously selected build back.
        if (previousActive is not null && selection is not null)
            try
            {
                // A build the deployment selected is installed again; otherwise the earlier
                // selection is restored.
                if (deploymentSelected)
                    await manager.SelectInstalledAsync(previousActive, cancellationToken)
                        .ConfigureAwait(false);
                else
                    await manager.SelectAsync(pluginId, selection, cancellationToken)
                        .ConfigureAwait(false);
            }
            catch (Exception error) when (error is InvalidOperationException
                                              or KeyNotFoundException)
            {
                // The failure outcome below carries the actionable diagnostic.
                caller.Logger.Warning(error, "Restoring {PluginId} {Version} after a failed install failed",
                    pluginId, previousActive.Version);
            }

        // Read after the restore, so RunningVersion shows whether the earlier build came back;
        // null makes RunsNow say that no version runs.
        var now = await ActiveAsync(pluginId, cancellationToken).ConfigureAwait(false);
        return new OrdinaryOutcome(PluginInstallState.Failed, name, diagnostic, now?.Version);
    }

    private async Task<CandidateKey> ActiveAsync(string pluginId, CancellationToken cancellationToken)
    {
        // A plugin whose activation failed unloads and holds no build.
        var catalog = await manager.ReadCatalogAsync(cancellationToken).ConfigureAwait(false);
        return catalog.Families.FirstOrDefault(item => item.PluginId == pluginId)?.ActiveGeneration?.Candidate;
    }

    /// <summary>Asks the person in this session; any answer but a confirmation reads as no.</summary>
    private async Task<bool> ConfirmAsync(ConversationCommandSource source, SessionSnapshot session,
        string name, string running, string version, CancellationToken cancellationToken)
    {
        // A null session leaves the title null, so the quoted session name appears empty in the
        // prompt.
        var title = session?.Title;
        var prompt = new ConfirmPrompt("Replace a plugin?",
            $"""Session "{title}" asks to replace {name} {running} with {version}, built from its workspace. {Possessive(name)} running calls finish first, and its panels close while it restarts.""")
        {
            ConfirmLabel = "Replace",
            DenyLabel = "Cancel",
            Blocking = true,
            ProjectId = session?.ProjectId,
            SessionId = source.Owner.Id,
            SessionTitle = title
        };
        var reply = await prompts.ShowAsync("agent-ds.host", "Taldenix", prompt, cancellationToken)
            .ConfigureAwait(false);
        // A null reply, a different reply type or an unconfirmed reply all give false.
        return reply is ConfirmReply { Confirmed: true };
    }

    /// <summary>The possessive, for a name "Reads" and one "Props" alike.</summary>
    internal static string Possessive(string name) =>
        name.EndsWith('s') || name.EndsWith('S') ? name + "'" : name + "'s";

    /// <remarks>
    /// Import copied into the workspace, so the copy is this request's alone until the catalog
    /// selects it. The removal runs as detached work.
    /// </remarks>
    private async Task<string> RemoveImportedAsync(CandidateKey candidate, CancellationToken cancellationToken)
    {
        // Only IO, access and InvalidOperation errors are turned into text; other exceptions,
        // cancellation included, propagate to the caller.
        try
        {
            await PluginDetachedWork.Run(async () =>
            {
                await PluginHostAdministration.RemovePluginSourceAsync(manager,
                        new PluginRemoval(candidate, null!, null, false), cancellationToken)
                    .ConfigureAwait(false);
                return true;
            }).ConfigureAwait(false);
            return Removed;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                          or InvalidOperationException)
        {
            caller.Logger.Warning(error, "The imported {PluginId} {Version} at {SourceLocation} was not removed",
                candidate.PluginId, candidate.Version, candidate.SourceLocation);
            // For example, the error message "Access denied." becomes "The package could not be
            // removed: Access denied. Remove it on the Plugins page."
            return "The package could not be removed: " + error.Message.TrimEnd('.')
                + ". Remove it on the Plugins page.";
        }
    }

    /// <summary>
    /// The install was cancelled: the imported copy is removed on the runtime gate, and the result
    /// is only logged.
    /// </summary>
    private void RemoveDetached(CandidateKey candidate)
    {
        try
        {
            // The removal ignores cancellation because the request token has already fired, and
            // its text is logged because no caller is left to receive it.
            runtime.RunAsync(async _ =>
            {
                var removal = await RemoveImportedAsync(candidate, CancellationToken.None)
                    .ConfigureAwait(false);
                caller.Logger.Information(
                    "The cancelled install of {PluginId} {Version}: {Removal}",
                    candidate.PluginId, candidate.Version, removal);
                return true;
            }, CancellationToken.None);
        }
        catch (ObjectDisposedException)
        {
            // The runtime is already refusing work.
            caller.Logger.Information(
                "The cancelled install of {PluginId} {Version} keeps its package: the app is closing",
                candidate.PluginId, candidate.Version);
        }
    }

    /// <summary>
    /// Delivery to the session goes through the same DeliverAsync path that upgrade reports use.
    /// </summary>
    private Task EnqueueAsync(ConversationCommandSource source, string text, CancellationToken stopping) =>
        upgrades.DeliverAsync(token => sessions.EnqueueApplicationInputAsync(
            source.Owner.Id, text, token), stopping);

    /// <summary>
    /// Strips trailing periods so text embedded before ". " does not double them; "Disk full."
    /// becomes "Disk full".
    /// </summary>
    private static string Clause(string text) => text.TrimEnd('.');

    private static string Provider(CandidateKey provider) =>
        provider is null ? "no provider" : provider.PluginId + " " + provider.Version;

    /// <summary>
    /// With pluginId p: a null version gives "No version of p runs.", and "1.2" gives "p 1.2 runs
    /// again."
    /// </summary>
    private static string RunsNow(string pluginId, string version) =>
        version is null ? "No version of " + pluginId + " runs."
            : pluginId + " " + version + " runs again.";

    private const string Removed = "The package was removed again.";

    /// <summary>
    /// Name is the family's display name. RunningVersion is the new version when the state is
    /// Running, and after a failure it is the version active once the restore has run.
    /// </summary>
    private sealed record OrdinaryOutcome(PluginInstallState State, string Name, string Detail,
        string RunningVersion);
}
