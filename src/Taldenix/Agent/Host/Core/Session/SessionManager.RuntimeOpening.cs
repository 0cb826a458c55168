/*
 * Opens stored session records as live runtimes and tears all runtimes down at shutdown. Opening
 * creates and wires a runtime, restores it, and attaches its change subscription and resource
 * observers under roster.Gate. It then either starts the backend and picks a model inline, or
 * leaves that start to run behind the already-open transcript. A failed restore or attach closes
 * and retires the runtime before the failure is rethrown. The model falls back from the record's
 * own model, to the last-used settings, to the first listed model. Shutdown marks the manager as
 * shutting down, closes background sources and fences queues, then detaches and disposes every
 * open or retiring runtime.
 */
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Serilog;
using System.Collections.Immutable;
using SystemStopwatch = System.Diagnostics.Stopwatch;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    /// <summary>
    /// Reads the open runtimes from executions while holding roster.Gate, the same lock that attach
    /// and close take, so the read never interleaves with them.
    /// </summary>
    internal List<IAgentSession> Open
    {
        get
        {
            lock (roster.Gate)
                return executions.Open();
        }
    }

    /// <summary>
    /// True only when executions records an owning project for the session and that id equals
    /// project.Id. A session with no recorded owner yields false.
    /// </summary>
    private bool Belongs(IAgentSession session, Project project)
    {
        lock (roster.Gate)
            return
                executions.ProjectOf(session) is Guid owner && owner == project.Id;
    }

    /// <summary>
    /// With select set, the opened session becomes the selected one. With startBehind set, this
    /// returns once the runtime is attached and its backend start runs in the background. Durations
    /// for each phase are collected for the final log line.
    /// </summary>
    private async Task<IAgentSession> OpenAsync(Project project, StoredSession record, CancellationToken cancellationToken,
        bool select = true, bool startBehind = false)
    {
        var started = SystemStopwatch.GetTimestamp();
        var step = started;
        // Each Lap call hands step by reference to MeasureStep, and its results fill the per-phase
        // fields of the open log.
        long Lap() => lifetime.MeasureStep(ref step);
        var session = CreateRuntime(record);
        // Ownership is registered before any awaited step, so the failure path below can release
        // the runtime through executions.Close.
        executions.Own(session);
        long restore;
        try
        {
            await session.RestoreAsync(cancellationToken).ConfigureAwait(false);
            restore = Lap();
            await AttachRuntimeAsync(session, project.Id, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            IAsyncDisposable? owned;
            bool pumps;
            lock (roster.Gate)
            {
                // pumps is true only when Close found the session and also returned something it
                // owns. OwnRuntimeRetirement runs inside the same lock, so the retirement is
                // registered before the gate is released.
                pumps = executions.Close(session, out owned) && owned is not null;
                OwnRuntimeRetirement(session);
            }
            // When nothing owned came back, the retirement starts with ChangesDisposed and
            // Detached already set.
            var retirement = new RuntimeRetirement(session, owned) { ChangesDisposed = !pumps, Detached = !pumps };
            try
            {
                // If cleanup itself fails, the original failure is wrapped together with the
                // unfinished retirement so a caller can resume it. Otherwise the bare throw
                // rethrows the original failure with its stack intact.
                await ResumeRetirementAsync(retirement).ConfigureAwait(false);
            }
            catch (Exception cleanupFailure)
            {
                logger.Warning(
                    "The runtime of failed open {SessionId} was not fully closed: {Shape}",
                    session.Id, ExceptionLogText.Shape(cleanupFailure));
                throw new RuntimeRetirementPendingException(retirement, failure);
            }
            throw;
        }
        // Observers hear about the new open session before its backend starts, so the transcript
        // can show while start is still pending.
        RefreshBackgroundResources();
        RaiseSessionChange(session.Id);
        var attach = Lap();
        long start = 0, model = 0;
        // A backend start runs only when WorkspaceBlocked is exactly false and the record is not a
        // worker conversation. Otherwise start and model stay 0 in the log.
        var starts = record.WorkspaceBlocked is false && record.Kind != ConversationKind.Worker;
        // StartBehindAsync's task is discarded, so any failure in it is handled inside
        // RunStartBehindAsync, not here.
        if (starts && startBehind)
            _ = StartBehindAsync(session, project);
        else if (starts)
            (start, model) = await StartRuntimeAsync(session, project, record, cancellationToken).ConfigureAwait(false);
        // Passing startBehind as whileOpening makes WatchAsync select the session only while
        // opening still refers to this session.
        if (select)
            await WatchAsync(session, cancellationToken, startBehind).ConfigureAwait(false);
        // Raised a second time so observers see the selection and start state reached after the
        // first notice.
        RaiseSessionChange(session.Id);
        if (starts && startBehind)
            logger.Information(
                "Opened session {SessionId} in {TotalMs} ms: restore {RestoreMs}, attach {AttachMs}, watch {WatchMs}; its start runs behind it",
                session.Id, (long)SystemStopwatch.GetElapsedTime(started).TotalMilliseconds,
                restore, attach, Lap());
        else
            logger.Information(
                "Opened session {SessionId} in {TotalMs} ms: restore {RestoreMs}, attach {AttachMs}, start {StartMs}, model {ModelMs}, watch {WatchMs}",
                session.Id, (long)SystemStopwatch.GetElapsedTime(started).TotalMilliseconds,
                restore, attach, start, model, Lap());
        return session;
    }

    /// <summary>
    /// Starts a freshly created runtime: its backend process and its models.
    /// </summary>
    private async Task<(long StartMs, long ModelMs)> StartRuntimeAsync(
        NativeSession session, Project project, StoredSession record, CancellationToken cancellationToken)
    {
        // Backend start time and model listing/apply time are measured separately and returned as
        // a pair.
        var step = SystemStopwatch.GetTimestamp();
        await StartNativeAsync(session, project, record, cancellationToken).ConfigureAwait(false);
        var start = (long)SystemStopwatch.GetElapsedTime(step).TotalMilliseconds;
        step = SystemStopwatch.GetTimestamp();
        // A null listing result becomes an empty list, so ApplyModelAsync sees no connections and
        // chooses only from a remembered or last-used model.
        var listings = await session.RefreshModelsAsync(cancellationToken).ConfigureAwait(false)
            ?? [];
        await ApplyModelAsync(session, record, listings, cancellationToken).ConfigureAwait(false);
        return (start, (long)SystemStopwatch.GetElapsedTime(step).TotalMilliseconds);
    }

    /// <summary>
    /// Starts a session's backend behind its already-open transcript, on its own command activity.
    /// </summary>
    private async Task StartBehindAsync(NativeSession session, Project project)
    {
        // When no command can begin, the start is skipped. The session stays open without a
        // backend, and it is never marked as starting.
        using var command = TryBeginCommand(false, false);
        if (command is null)
            return;
        // While marked as starting, OpenRuntimeAsync refuses this session. RunStartBehindAsync
        // clears the mark in its finally block.
        executions.BeginStart(session.Id);
        // The start runs on the thread pool inside the command's activity, and the command is
        // disposed only after the whole start finishes.
        await SessionExecutionContext.StartWithoutFlow(() => Task.Run(() =>
            lifetime.WithinAsync(command, () => RunStartBehindAsync(session, project)))).ConfigureAwait(false);
    }

    private async Task<bool> RunStartBehindAsync(NativeSession session, Project project)
    {
        var started = false;
        try
        {
            // The record is read again from the roster because the opener has already returned. A
            // record removed in the meantime counts as a start failure.
            var record = roster.Sessions.GetValueOrDefault(session.Id)
                ?? throw new KeyNotFoundException($"Session {session.Id} is not available.");
            // CancellationToken.None is used because no caller is left waiting to cancel this
            // start.
            var (start, model) = await StartRuntimeAsync(session, project, record, CancellationToken.None).ConfigureAwait(false);
            // Saves an empty edit, scoped to this runtime through requiredRuntime, once the start
            // has succeeded.
            await SaveSessionEditAsync(session.Id, new SessionConfigurationEdit(), CancellationToken.None,
                requiredRuntime: session).ConfigureAwait(false);
            logger.Information("Started session {SessionId} behind its transcript: start {StartMs}, model {ModelMs}",
                session.Id, start, model);
            started = true;
        }
        catch (Exception failure)
        {
            // A failure after the session was closed, or during shutdown, is expected and logged
            // only at debug. Any other failure is warned about and reported on the session itself.
            if (!executions.IsOpen(session) || lifetime.ShuttingDown)
                logger.Debug("Session {SessionId} closed while it started ({Shape})",
                    session.Id, ExceptionLogText.Shape(failure));
            else
            {
                logger.Warning("Session {SessionId} could not start ({Shape})", session.Id, ExceptionLogText.Shape(failure));
                session.ReportFailure("This session could not start. Starting it failed " + ExceptionLogText.Cause(failure));
            }
        }
        finally
        {
            // The starting mark is cleared in finally, so even a failed start lets later opens of
            // this session proceed.
            executions.EndStart(session.Id);
        }
        if (!started)
            return false;
        bool current;
        // Account usage is refreshed only when this session is the selected one, read under the
        // gate. The refresh is not awaited.
        lock (roster.Gate)
            current = roster.Selected == session.Id;
        if (current)
        {
            if (session.Model is { } now)
                RefreshAccountUsageAsync(now.ConnectionId, false);
        }
        // Prepare and pump only the ready runtime.
        var control = PromptControlFor(session.Id);
        // Pending model preparation and the prompt pump resume only after a successful start,
        // since a failed start returns false above.
        await ResumePendingModelPreparationAsync(session.Id, control).ConfigureAwait(false);
        await WakePromptPumpAsync(session.Id, control).ConfigureAwait(false);
        return true;
    }

    /// <summary>Opens a record's runtime, subscribing to it without selecting it.</summary>
    private async Task<NativeSession> OpenRuntimeAsync(StoredSession record, CancellationToken cancellationToken)
    {
        // Opening is refused while a background start is still running for this record.
        if (executions.Starting(record.Id))
            throw new InvalidOperationException(
                "This session is still starting. Try again once it has started.");
        // An already-open session is reused. Otherwise the record is opened unselected and started
        // inline. Single throws unless exactly one project matches record.ProjectId.
        return OpenSession(record.Id)
            ?? (NativeSession)await OpenAsync(Projects.Single(project => project.Id == record.ProjectId),
                record, cancellationToken, select: false, startBehind: false).ConfigureAwait(false);
    }

    /// <summary>Creates a runtime from a record, with its host-native wiring attached.</summary>
    private NativeSession CreateRuntime(StoredSession record)
    {
        // Without a factory, every open through this manager fails here.
        if (nativeSessionFactory is null)
            throw new InvalidOperationException("This manager was built without a way to make sessions.");
        var session = nativeSessionFactory(record);
        // The configuration writer and compaction callbacks capture both session.Id and this exact
        // runtime, so they always act on the runtime created here.
        session.ToolReturns = this;
        session.AccessDenied = ShowAccessDeniedAsync;
        session.BindContextServices(settings);
        session.BindConfigurationWriter(
            (edit, token) => SaveSessionEditAsync(session.Id, edit, token, null, session, false, true));
        session.BindCompaction(
            token => CompactAsync(session.Id, token));
        return session;
    }

    /// <summary>Wires an opened runtime's change subscription and discovery watcher.</summary>
    private async Task AttachRuntimeAsync(NativeSession session, Guid projectId, CancellationToken cancellationToken)
    {
        // Grants are bound, then changes are subscribed, then the response handler is hooked, then
        // resources are observed. If observation fails, the handler and subscription are undone in
        // reverse before rethrowing.
        BindAttachmentGrants(session);
        var changes = await session.SubscribeChangesAsync(
            token => OnSessionChangedAsync(session, token), cancellationToken).ConfigureAwait(false);
        session.ResponseReceived += OnResponseReceived;
        try
        {
            await ObserveNativeResourcesAsync(session).ConfigureAwait(false);
        }
        catch
        {
            session.ResponseReceived -= OnResponseReceived;
            await changes.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        lock (roster.Gate)
        {
            // The change subscription and project id are registered under the gate, and the roster
            // is bumped, so Belongs and Open see the runtime from here on.
            executions.Attach(session, changes, projectId);
            roster.Bump(1);
        }
        // Attachment grants load only after the runtime is registered as attached.
        await LoadAttachmentGrantsAsync(session.Owner, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Starts a runtime in its recorded location, with the current project rules and prompt.</summary>
    private async Task StartNativeAsync(NativeSession session, Project project, StoredSession record,
        CancellationToken cancellationToken)
    {
        var (directories, denyRules) = await RulesForAsync(session, project, cancellationToken).ConfigureAwait(false);
        // No model is passed here; StartRuntimeAsync applies one afterwards through
        // ApplyModelAsync.
        await session.StartAsync(EffectivePrimary(record, project), directories, model: null!,
            project.SystemPrompt, session.Mode, denyRules, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Chooses the session's model once its connections are listed: its remembered one while that connection
    /// still exists, otherwise the last one used anywhere, otherwise the first listed one.
    /// </summary>
    private async Task ApplyModelAsync(NativeSession session, StoredSession record,
        IReadOnlyList<ConnectionModels> listings, CancellationToken cancellationToken)
    {
        // Without modelCatalog every connection is treated as known; otherwise a remembered route counts
        // only while its connection id is still listed, compared ordinally.
        var known = modelCatalog is null
            ? null
            : (await modelCatalog.ListConnectionsAsync(cancellationToken).ConfigureAwait(false))
                .Select(connection => connection.ConnectionId).ToHashSet(StringComparer.Ordinal);
        // The record's own model is usable only while its connection is known. With no catalog,
        // any connection counts as known.
        var usable = record.Model is { } own && (known is null || known.Contains(own.Route.ConnectionId))
            ? own : null;
        var selection = usable;
        if (selection is null)
        {
            // The last-used model from settings is a fallback only when all three ids are
            // non-blank and its connection is known.
            var settings = await this.settings.GetAsync(cancellationToken).ConfigureAwait(false);
            var connectionId = settings.Get<string>("last-connection-id");
            var providerId = settings.Get<string>("last-provider-id");
            var modelId = settings.Get<string>("last-model-id");
            if (!string.IsNullOrWhiteSpace(connectionId)
                && !string.IsNullOrWhiteSpace(providerId)
                && !string.IsNullOrWhiteSpace(modelId)
                && (known is null || known.Contains(connectionId)))
                selection = new ModelSelection(new ModelRoute(connectionId, providerId, modelId));
        }
        ModelChoice? choice = null;
        if (selection is not null)
        {
            // Selected but unlisted: keep it and let the connection's own error surface on a turn.
            var configured = selection;
            // This check applies only to the settings fallback, since usable is null there. A
            // record's own model is applied even when its connection is unlisted.
            if (usable is null && listings.Any(listing => listing.ConnectionId == configured.Route.ConnectionId && !listing.Listed))
                return;
            // A matching session model is preferred because it carries capabilities. Otherwise a
            // choice is built from the route alone, with ModelId used twice and null as the last
            // argument.
            choice = session.Models.FirstOrDefault(model => model.Route == configured.Route)
                ?? new ModelChoice(configured.Route.ConnectionId, configured.Route.ProviderId,
                    configured.Route.ModelId, configured.Route.ModelId, null);
        }
        else
        {
            // Connections are scanned in listed order, and ones with no models are skipped. An
            // unlisted connection stops the scan with nothing applied. Example: A listed with 0
            // models, then B unlisted, then C listed with 3 models returns at B.
            foreach (var listing in listings)
            {
                if (!listing.Listed)
                    return;
                if (listing.Models.Count > 0)
                {
                    choice = listing.Models[0];
                    break;
                }
            }
        }
        if (choice is null)
            return;
        // The record's own model keeps its stored ThinkingLevel. Any other choice gets Medium when
        // its capabilities list Medium, and null otherwise.
        var reasoningLevel = usable is null
            ? choice.Capabilities?.ReasoningLevels.Contains(Taldenix.Agent.Sdk.Inference.LlmReasoningLevel.Medium) is true
                ? Taldenix.Inference.Common.LLM.LlmReasoningLevel.Medium
                : null
            : InferenceMirror.ToLibrary(usable.ThinkingLevel);
        // The service tier comes only from the record's own model. The record's model is passed as
        // the final argument only when it was not usable.
        await SaveSessionEditAsync(session.Id, new SessionConfigurationEdit(
                choice, true, reasoningLevel, null, null, null, null, false, null, true,
                InferenceMirror.ToLibrary(usable?.ServiceTier))
            , cancellationToken, null, session, false, false, true,
            usable is null ? record.Model : null).ConfigureAwait(false);
        // A model is remembered only when it came from the first-listed fallback, not from the
        // record or the last-used settings.
        if (selection is null)
            await RememberAsync(choice, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Selects a session and bumps the roster, then remembers it as the last one shown.</summary>
    private async Task WatchAsync(IAgentSession session, CancellationToken cancellationToken,
        bool whileOpening = false, ViewClaim? expected = null)
    {
        // The message count is captured before locking and later used to mark the session read up
        // to that point.
        var totalMessages = session.Stats.TotalMessages;
        lock (roster.Gate)
        {
            // With a view claim, selection proceeds only if the claim is unchanged and nothing is
            // selected or opening. The current choice must also match, shutdown must not have
            // begun, and the session must still be open. The claim is released either way.
            if (expected is not null)
            {
                var stillViewing = roster.ClearViewClaim == expected && roster.Selected is null
                        && opening is null
                        && (roster.CurrentChoice is null || roster.CurrentChoice.Target == expected.Target)
                        && !lifetime.ShuttingDown && executions.IsOpen(session);
                roster.ReleaseClearView(expected);
                if (!stillViewing)
                    return;
            }
            // A closed session is never selected. While opening, a newer open that replaced
            // opening takes precedence.
            if (!executions.IsOpen(session)
                || whileOpening && opening?.SessionId != session.Id)
                return;
            roster.Select(session.Id);
            // Messages are marked read only when the window is not minimized.
            if (!window.Minimized)
                observations.MarkRead(session.Id, totalMessages);
            roster.Bump(1);
        }
        // The preference is saved outside the lock, after the selection is already visible.
        await SavePreferenceAsync("last-session-id", session.Id.ToString("D"), cancellationToken).ConfigureAwait(false);
        if (session.Model is { } now)
            RefreshAccountUsageAsync(now.ConnectionId, false);
    }

    /// <summary>The work <see cref="DisposeAsync"/> owns once, for it and every caller that follows.</summary>
    private async Task DisposeCoreAsync(List<Action> notifications)
    {
        // A call after a completed shutdown returns immediately.
        if (lifetime.ShutdownCompleted)
            return;
        // Ignore late focus notices.
        window.Restored -= SelectedSessionShown;
        focus.Regained -= SelectedSessionShown;
        observations.StopObservingWindow();
        IChangeSubscription? settings;
        IChangeSubscription? inference;
        IAgentSession[] runtimes;
        lock (roster.Gate)
        {
            // Shutdown is marked and the selection cleared under the gate, so concurrent opens and
            // background starts see ShuttingDown.
            lifetime.MarkShuttingDown();
            roster.Select(null);
            roster.Bump(1);
        }
        await StopQuestionClockAsync().ConfigureAwait(false);
        await StopObservingDataStoreAsync().ConfigureAwait(false);
        PruneResponseSubscriptions();
        settings = workers.TakeSettingsSubscription();
        if (settings is not null)
            await CloseBackgroundSourceAsync(settings).ConfigureAwait(false);
        inference = workers.TakeInferenceSubscription();
        if (inference is not null)
            await CloseBackgroundSourceAsync(inference).ConfigureAwait(false);
        await CloseBackgroundObservationsAsync().ConfigureAwait(false);
        // Prompt queues and scheduled workers are fenced only when no roster import is running and
        // scope authority is not preserved. Each fence adds its actions to notifications.
        if (!lifetime.ImportingRoster && !PreserveScopeAuthority)
        {
            await Task.WhenAll(roster.Sessions.Keys.Select(id => FencePromptQueueAsync(id, notifications)))
                .ConfigureAwait(false);
            await FenceScheduledWorkersAsync(notifications).ConfigureAwait(false);
        }
        // Preserving scope authority closes only the policies and keeps the authority undisposed.
        // Otherwise file scopes are closed and the authority is disposed below.
        if (PreserveScopeAuthority)
            policies.Close();
        else
            CloseFileScopes();
        ScheduleProcessPolicyReconciliation("DisposeCoreAsync");
        await policies.CloseMonitoringAsync().ConfigureAwait(false);
        if (!PreserveScopeAuthority)
            await policies.Authority.DisposeAsync().ConfigureAwait(false);
        notifications.Add(await PrepareManagedNotificationsAsync().ConfigureAwait(false));
        // Open and retiring runtimes are collected under the gate, and Distinct ensures a runtime
        // in both lists is disposed only once.
        lock (roster.Gate)
            runtimes = [.. executions.Open().Concat(observations.RetiringRuntimes()).Distinct()];
        // Each native runtime is unhooked and detached before disposal, then handed to the
        // retirement drain.
        foreach (var session in runtimes)
        {
            if (session is NativeSession native)
            {
                native.ResponseReceived -= OnResponseReceived;
                await DetachNativeResourcesAsync(native).ConfigureAwait(false);
            }
            await session.DisposeAsync().ConfigureAwait(false);
            if (session is NativeSession closing)
                observations.StartRuntimeRetirementDrain(closing);
        }
        // CompleteShutdown runs only after the flush, so later calls return early only once
        // everything has been flushed.
        await FlushAsync().ConfigureAwait(false);
        lifetime.CompleteShutdown();
    }

    /// <summary>
    /// Applies a project's workspace instructions to a session, and its folder and deny rules.
    /// </summary>
    private async Task ApplyProjectAsync(IAgentSession session, Project project, CancellationToken cancellationToken)
    {
        // Sessions that are not native are left unchanged.
        if (session is NativeSession native)
        {
            var (folders, deny) = await RulesForAsync(native, project, cancellationToken).ConfigureAwait(false);
            await native.ApplyProjectAsync(folders, deny, project.SystemPrompt, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>The access rules a session enforces: its folder roots, and the personal deny rules followed
    /// by those of the workspace file.</summary>
    private async Task<(IReadOnlyList<FileRoot> Roots, IReadOnlyList<DenyRule> Deny)> RulesForAsync(
        NativeSession session, Project project, CancellationToken cancellationToken = default)
    {
        // A missing record falls back to the project's working directory, for folder roots and for
        // workspace rules alike.
        var record = roster.Sessions.GetValueOrDefault(session.Id);
        var folders = FolderGrants.Roots(project, record, record is null ? project.WorkingDirectory : EffectivePrimary(record, project));
        var personal = await permissionRules.GetRulesAsync(cancellationToken).ConfigureAwait(false);
        var rules = roster.Sessions.TryGetValue(session.Id, out var saved) ? EffectivePrimary(saved, project)
            : project.WorkingDirectory;
        var (workspace, refused) = await WorkspaceRules.ReadAsync(rules, cancellationToken).ConfigureAwait(false);
        // A refused workspace file leaves a per-session notice, and a successful read clears it.
        // ImmutableInterlocked updates it without taking the gate.
        if (refused is null)
            ImmutableInterlocked.TryRemove(ref roster.RulesNotices, session.Id, out _);
        else
            ImmutableInterlocked.AddOrUpdate(ref roster.RulesNotices, session.Id, refused, (_, _) => refused);
        // Personal rules come first, then workspace rules. A null workspace result adds nothing.
        var deny = personal.Concat(workspace ?? [])
            .ToImmutableArray<DenyRule>();
        return (folders, deny);
    }
}
