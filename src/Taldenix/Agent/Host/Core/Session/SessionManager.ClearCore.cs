/*
 * Clears a Session's conversation: the request is checked for refusals, then the clear is admitted
 * into a per-Session window in `clearing`, the prompt control is closed and any open runtime is
 * ended, each captured plugin participant clears its own state, and the stored history is cleared
 * before `FinishClearAsync` reopens what was open. The `clearing` windows, the roster and
 * `reportedCatalogRevision` are read and written under `roster.Gate`, so concurrent clears see
 * each other's windows. The list of clear participants lives in settings under
 * "sessions.clear-participants", and the catalog revision reported alongside it decides whether
 * the inventory is complete. The same part also resumes work held back during a command suspension
 * and sends, cancels and expires conversation questions through the store under the workflow gate.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>The running Sessions workspace context — answers <see cref="ICoreSessions"/>.</summary>
public sealed partial class SessionManager : ICoreSessions
{
    /// <summary>
    /// The words that refuse clearing this Session, or <c>null</c> when it may be cleared.
    /// </summary>
    private async Task<string?> ClearRefusalAsync(Guid sessionId, ConversationCommandSource? project, CancellationToken cancellationToken)
    {
        // The project check runs first, and its `InvalidOperationException` becomes refusal text
        // instead of escaping to the caller.
        if (project is not null)
        {
            try
            {
                RequireProjectSession(project, sessionId);
            }
            catch (InvalidOperationException refused)
            {
                return refused.Message;
            }
        }

        // An unknown Session is an error rather than a refusal: it throws `KeyNotFoundException`,
        // while workers and archived members get refusal text.
        lock (roster.Gate)
        {
            if (!roster.Sessions.TryGetValue(sessionId, out var member))
            {
                throw new KeyNotFoundException($"Session {sessionId} is not available.");
            }

            if (member.Kind == ConversationKind.Worker)
            {
                return WorkerNotClearable;
            }

            if (member.Archived)
            {
                return MemberUnavailable;
            }
        }

        // Without a history-clearing service there is nothing to clear the stored history with, so
        // the clear is refused before the settings are read.
        if (historyClearing is null)
        {
            return NoHistoryClearing;
        }

        // The expected set is read fresh from settings each time; a missing participant is
        // reported ahead of an incomplete inventory because of the `??`.
        var expected = await ReadClearParticipantsAsync(cancellationToken).ConfigureAwait(false);
        return ParticipantRefusal(expected, Clears.Snapshot()) ?? InventoryRefusal();
    }

    /// <summary>
    /// Why clearing is refused because a plugin the set calls for is not running, or <c>null</c>
    /// when every one of them is.
    /// </summary>
    private static string? ParticipantRefusal(IReadOnlyList<string> expected, ImmutableArray<SessionClears.Entry> live)
    {
        // Ordinal match of each expected id against the live entries; for example, expected
        // ["a","b"] with only "a" live yields "b". An empty expected list always yields null.
        var missing = expected.FirstOrDefault(
            id => !live.Any(entry => StringComparer.Ordinal.Equals(entry.FeatureId, id)));
        if (missing is null)
        {
            return null;
        }

        return "The conversation was not cleared: " + missing +
               " is not running, so its saved state for this conversation would stay. Turn it on and clear again.";
    }

    /// <summary>
    /// Why clearing is refused while the inventory is being counted: the evidence the catalog
    /// in force calls for has not come back yet, so which plugins hold this Session's state is
    /// unknown and deleting it would skip whoever is missing. <c>null</c> means the count is
    /// complete and the question is the set's.
    /// </summary>
    private string? InventoryRefusal()
    {
        ValueTuple<long, bool>? published = pluginRunState?.PublishedCatalog;
        // Clearing is refused until the catalog in force has been published and its evidence is
        // complete (Item2 true); with no pluginRunState the state is null and clearing always waits.
        if (published is not { Item2: true } state)
        {
            return InventoryIncomplete;
        }

        lock (roster.Gate)
        {
            // The published revision must equal the last one reported through
            // `ReportClearParticipantsAsync`; for example, published (7, true) with 6 reported
            // still refuses. The lock matches the one that guards writes to
            // `reportedCatalogRevision`.
            return state.Item1 == reportedCatalogRevision ? null : InventoryIncomplete;
        }
    }

    /// <summary>Unarchived workers of one session, oldest conversation first.</summary>
    private async Task<StoredSession[]> UnarchivedWorkersOfAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        // The store is asked for workers of this Session in every status; archived ones are
        // dropped in memory, and `Worker!` relies on each listed record carrying worker data.
        var workers = await store.ListWorkersAsync(
            new BackgroundWorkerQuery(null, sessionId, AllWorkerStatuses), cancellationToken).ConfigureAwait(false);
        return workers
            .Where(session => !session.Archived)
            .OrderBy(session => session.Worker!.Sequence)
            .ThenBy(session => session.Created)
            .ToArray();
    }

    /// <summary>
    /// Runs a clear in two lifecycle passes with the participants' clears between them, turns any
    /// failure after admission into a message naming the stage that stopped, and always finishes
    /// the window once admitted.
    /// </summary>
    private async Task<SessionClearResult> ClearCoreAsync(
        Guid sessionId, ConversationCommandSource? project, CancellationToken cancellationToken)
    {
        // The command activity is held for the whole clear, including the finish and the final
        // snapshot read.
        using var command = BeginCommand();
        // A refused clear opens no window, so it returns at once without running
        // `FinishClearAsync`.
        if (await ClearRefusalAsync(sessionId, project, cancellationToken).ConfigureAwait(false) is { } refusal)
        {
            return new SessionClearResult(
                false, refusal, await ReadSessionSnapshotAsync(sessionId, cancellationToken).ConfigureAwait(false));
        }

        // This id tags the window so that the finish only updates or removes the window this clear
        // opened, never one a later clear has taken.
        var clearId = Guid.NewGuid();
        var owner = new ConversationOwner(sessionId);
        var control = PromptControlFor(sessionId);
        // These locals are set inside the lifecycle callbacks and read afterwards by the catch and
        // finally blocks.
        var participants = ImmutableArray<SessionClears.Entry>.Empty;
        var admitted = false;
        var unresolved = false;
        var wasOpen = false;
        var otherClear = false;
        RuntimeRetirement? retiring = null;
        ViewClaim? claim = null;
        // Names the step that was running so a failure message can say where it stopped; it starts
        // as the turn-ending stage and becomes each participant's feature id in turn.
        var stage = EndingTurnStage;
        string? unfinished = null;

        // The first staged step admits the clear: its window opens (taking over a retirement left
        // by an earlier clear) and the participants are captured; every step runs in its lifecycle step.
        void StageClear(List<Action> pending, Action step)
        {
            lock (roster.Gate)
            {
                // An earlier window still Executing marks this clear as overlapping, and that
                // counts as unresolved; a retirement held by any earlier window is carried into
                // this clear's window.
                otherClear = clearing.TryGetValue(sessionId, out var held) && held.State == ClearWindowState.Executing;
                retiring = held?.Retiring;
                clearing[sessionId] = new ClearWindow(clearId, ClearWindowState.Executing, retiring);
                participants = Clears.Snapshot();
                // Set only after the window exists; the catch filter and the finally block both
                // key on it, so failures before this point propagate without any finishing.
                admitted = true;
            }
            step();
        }

        Task StageWork(Func<Task> step) => step();

        try
        {
            // First pass: close prompts, defer queued work and end the open runtime; the callback
            // itself always returns null.
            var stopped = await RunOwnerLifecycleAsync<string?>(async pending =>
            {
                StageClear(pending, () => { control.Closed = true; });

                stage = EndingTurnStage;
                // Remembers whether a runtime was open so the finish reopens one only in that
                // case.
                var controller = OpenSession(sessionId);
                wasOpen = controller is not null;
                DeferScopedPrompts(sessionId);
                DeferWorkerAppends(sessionId, pending);
                try
                {
                    // The open runtime is closed and retired, so the reopen after the clear starts a
                    // fresh one over the cleared history.
                    if (controller is not null) await CloseAsync(controller, false).ConfigureAwait(false);
                }
                finally
                {
                    // Evaluated in `finally`, so a `CloseAsync` that throws still records whether
                    // teardown was left unresolved before the catch chooses its message.
                    unresolved = unresolved || controller?.TeardownUnresolved == true || otherClear;
                }
                return null;
            }, cancellationToken).ConfigureAwait(false);
            // A non-null result is returned as the message; the finally block still finishes the
            // window because the clear was already admitted.
            if (stopped is not null)
            {
                return new SessionClearResult(
                    false, stopped, await ReadSessionSnapshotAsync(sessionId, cancellationToken).ConfigureAwait(false));
            }

            Guid projectId;
            lock (roster.Gate)
            {
                // Read after the first pass; the indexer throws if the Session left the roster in
                // between, which lands in the catch under the current stage.
                projectId = roster.Sessions[sessionId].ProjectId;
            }
            // Participants run in snapshot order and one failure stops the rest; a registration
            // that ended mid-clear yields, for example, "…: X did not finish (its registration
            // ended during the clear)…".
            foreach (var participant in participants)
            {
                stage = participant.FeatureId;
                if (!Clears.IsLive(participant))
                {
                    throw new InvalidOperationException("its registration ended during the clear");
                }

                await participant.Participant.ClearAsync(owner, projectId, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Second pass: queued appends are drained before the history is cleared, so none land
            // on the cleared history; the history call gets `CancellationToken.None` so it is not
            // cut off partway.
            await RunOwnerLifecycleAsync(pending =>
            {
                return StageWork(async () =>
                {
                    await control.DrainAppendsAwaitedAsync().ConfigureAwait(false);
                    // Project-sourced clears pass `ProjectClearNotice`, others pass null; the
                    // returned session record is kept through `RememberSession`.
                    RememberSession(await historyClearing!.ClearSessionHistoryAsync(owner, project is null ? null! : ProjectClearNotice, CancellationToken.None).ConfigureAwait(false));
                });
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (admitted && (failure is not OperationCanceledException ||
                                                     !cancellationToken.IsCancellationRequested))
        {
            // Caller cancellation with its token set propagates unchanged; other failures become a
            // message, and an unresolved teardown uses the inner exception and says the session
            // stays closed.
            unfinished = unresolved
                ? "The conversation was not fully cleared: ending the running turn did not finish (" +
                  Reason(failure.InnerException ?? failure) + "). The session stays closed until it is " +
                  "cleared again or the app restarts."
                : $"The conversation was not fully cleared: {stage} did not finish ({Reason(failure)}). The steps before it are done.";
            logger.Warning("Clear of {SessionId} stopped at {Stage}: {Shape}", sessionId, stage,
                ExceptionLogText.Shape(failure));
        }
        finally
        {
            // The finish runs once admitted, whether the clear succeeded, failed or was cancelled;
            // its message is used only when no earlier one was set.
            if (admitted)
            {
                var finished = await FinishClearAsync(
                    sessionId, clearId, control, unresolved, wasOpen, claim, retiring).ConfigureAwait(false);
                unfinished ??= finished;
            }
        }

        // Success means no step left a message; the snapshot is read with `CancellationToken.None`
        // so a result is built even after cancellation.
        var result = unfinished is null;
        return new SessionClearResult(
            result,
            unfinished,
            await ReadSessionSnapshotAsync(sessionId, CancellationToken.None).ConfigureAwait(false));
    }

    /// <summary>
    /// Ends a clear window: an unresolved clear keeps the Session held, otherwise prompts reopen,
    /// the runtime reopens if it was open, and the window is removed or kept as Unresolved when a
    /// retirement is still pending.
    /// </summary>
    private async Task<string?> FinishClearAsync(
        Guid sessionId,
        Guid clearId,
        PromptControl control,
        bool unresolved,
        bool wasOpen,
        ViewClaim? claim,
        RuntimeRetirement? retiring)
    {
        // An unresolved clear puts the hold back and nothing more: no opening a runtime over
        // the unknown state.
        if (unresolved)
        {
            // The prompt control stays Closed on this path, and the window becomes Unresolved only
            // if it is still this clear's, keeping the retirement for the next clear to take over.
            lock (roster.Gate)
            {
                if (clearing.TryGetValue(sessionId, out var held) && held.ClearId == clearId)
                {
                    clearing[sessionId] = new ClearWindow(clearId, ClearWindowState.Unresolved, retiring);
                }

                if (claim is not null)
                {
                    roster.ReleaseClearView(claim);
                }
            }

            // Null so `ClearCoreAsync` keeps its own, more specific message.
            return null;
        }

        string? failure = null;
        RuntimeRetirement? pending = null;
        try
        {
            // The gate is awaited without a token, so finishing cannot be cancelled between
            // closing and reopening.
            await control.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Prompts reopen before the runtime does; if another clear now owns the window,
                // they stay closed.
                ReopenPromptOwnerCore(sessionId, control, clearId);
                try
                {
                    StoredSession? record;
                    Project? project;
                    lock (roster.Gate)
                    {
                        // The record counts only if the Session is still in the roster and not
                        // archived; the project is looked up from the same locked read.
                        record = roster.Sessions.TryGetValue(sessionId, out var stored) && !stored.Archived ? stored : null;
                        project = record is null
                            ? null
                            : roster.Projects.FirstOrDefault(item => item.Id == record.ProjectId);
                    }

                    // A runtime reopens only if one was open before the clear and both the Session
                    // and its project still exist.
                    if (wasOpen && record is not null && project is not null)
                    {
                        await OpenAsync(project, record, CancellationToken.None, false, false).ConfigureAwait(false);
                    }

                    if (claim is not null)
                    {
                        await TrySelectForClearAsync(sessionId, claim).ConfigureAwait(false);
                    }
                }
                catch (RuntimeRetirementPendingException retirementPending)
                {
                    // A retirement that has not finished keeps the prompt closed and is carried
                    // into an Unresolved window, so a later clear inherits it through
                    // `StageClear`.
                    control.Closed = true;
                    pending = retirementPending.Retirement;
                    failure = $"The conversation was not fully cleared: {ReopenStage} did not finish " +
                              $"({Reason(retirementPending.InnerException ?? retirementPending)}). The steps before it are done.";
                }
                catch (Exception reopenFailure)
                {
                    failure = $"The conversation was not fully cleared: {ReopenStage} did not finish " +
                              $"({Reason(reopenFailure)}). The steps before it are done.";
                }
            }
            finally
            {
                // The prompt control is released on every path, including after a reopen failure.
                ReleasePromptControl(control, null);
            }

            // The prompt pump is woken only when no retirement is pending, since prompts stay
            // closed otherwise.
            if (pending is null)
            {
                await WakePromptPumpAsync(sessionId, control).ConfigureAwait(false);
            }
        }
        finally
        {
            lock (roster.Gate)
            {
                // Only this clear's own window is touched; a window held by another clear is left
                // as it is.
                if (clearing.TryGetValue(sessionId, out var held) && held.ClearId == clearId)
                {
                    if (pending is not null)
                    {
                        clearing[sessionId] =
                            new ClearWindow(clearId, ClearWindowState.Unresolved, pending);
                    }
                    else
                    {
                        clearing.Remove(sessionId);
                    }
                }

                if (claim is not null)
                {
                    roster.ReleaseClearView(claim);
                }
            }
        }

        return failure;
    }

    /// <summary>
    /// Shows the cleared Session again under the clear's view claim, or gives the claim back
    /// when the Session has no view to show.
    /// </summary>
    private async Task TrySelectForClearAsync(Guid sessionId, ViewClaim claim)
    {
        // With no open view the claim is handed back at once, so it is never left held.
        var view = OpenSession(sessionId);
        if (view is not null)
        {
            await WatchAsync(view, CancellationToken.None, false, claim).ConfigureAwait(false);
        }
        else
        {
            lock (roster.Gate)
            {
                roster.ReleaseClearView(claim);
            }
        }
    }

    /// <summary>
    /// Opens the prompt control again, unless a clear other than <paramref name="clearId"/>
    /// holds the Session.
    /// </summary>
    private void ReopenPromptOwnerCore(Guid sessionId, PromptControl control, Guid? clearId)
    {
        lock (roster.Gate)
        {
            // For example, with this clear's id the control reopens; with a null id any existing
            // window keeps it closed.
            if (clearing.TryGetValue(sessionId, out var window) && window.ClearId != clearId)
            {
                return;
            }
        }

        control.Closed = false;
    }

    /// <summary>Whether a clear of the Session is executing right now.</summary>
    private bool IsClearing(Guid sessionId)
    {
        lock (roster.Gate)
        {
            // Unresolved windows do not count as clearing; only an Executing window does.
            return clearing.TryGetValue(sessionId, out var window) && window.State == ClearWindowState.Executing;
        }
    }

    /// <summary>The exception's message without its closing period.</summary>
    private static string Reason(Exception error) => error.Message.TrimEnd('.');

    /// <summary>
    /// Where the Session's history starts, or <c>0</c> when the Session is unknown.
    /// </summary>
    internal int HistoryStartOf(Guid sessionId)
    {
        lock (roster.Gate)
        {
            return roster.Sessions.TryGetValue(sessionId, out var member) ? member.HistoryStart : 0;
        }
    }

    /// <summary>
    /// The set of plugins a clear calls for, read fresh from the settings.
    /// </summary>
    private async Task<IReadOnlyList<string>> ReadClearParticipantsAsync(CancellationToken cancellationToken)
    {
        // A missing setting means an empty set, in which case `ParticipantRefusal` never refuses.
        var values = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
        return values.Get<IReadOnlyList<string>>("sessions.clear-participants")
               ?? Array.Empty<string>();
    }

    /// <inheritdoc />
    public async Task ReportClearParticipantsAsync(IReadOnlyCollection<string> pluginIds,
        long catalogRevision, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pluginIds);

        // Reports at or below the recorded revision are ignored; for example, with 5 recorded, 4
        // and 5 do nothing while 6 adds the plugins and records 6.
        await RunOwnerLifecycleAsync(async _ =>
        {
            lock (roster.Gate)
            {
                if (catalogRevision <= reportedCatalogRevision)
                {
                    return;
                }
            }

            await AddClearParticipantsAsync(pluginIds, cancellationToken, catalogRevision).ConfigureAwait(false);

            lock (roster.Gate)
            {
                // Checked again after the add because another report may have raised the revision
                // meanwhile; the recorded revision only ever rises.
                if (catalogRevision > reportedCatalogRevision)
                {
                    reportedCatalogRevision = catalogRevision;
                }
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task ForgetClearParticipantAsync(string pluginId, long catalogRevision,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);

        // `clearParticipantsWrites` serializes read-modify-save of the setting, so concurrent
        // edits do not overwrite each other's lists.
        await clearParticipantsWrites.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Keeps the newest revision the plugin was forgotten at.
            forgottenClearParticipants[pluginId]
                = Math.Max(catalogRevision, forgottenClearParticipants.GetValueOrDefault(pluginId, long.MinValue));

            var values = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
            var current = values.Get<IReadOnlyList<string>>("sessions.clear-participants")
                          ?? Array.Empty<string>();
            if (!current.Contains(pluginId, StringComparer.Ordinal))
            {
                return;
            }

            // Only this id is removed, by ordinal match, and settings are saved only when the list
            // actually changed.
            values.Set("sessions.clear-participants",
                (IReadOnlyList<string>)current.Where(id => !StringComparer.Ordinal.Equals(id, pluginId)).ToArray());
            await settings.SaveAsync(values, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            clearParticipantsWrites.Release();
        }
    }

    /// <summary>Holds the conversation open for a command.</summary>
    private SessionsLifetime.CommandActivity BeginCommand(bool allowShutdown = false, bool background = false)
        => lifetime.BeginCommand(allowShutdown, background);

    /// <summary>
    /// The exception for a command refused while commands are suspended.
    /// </summary>
    internal static CoreServiceUnavailableException CommandsSuspended() => SessionsLifetime.CommandsRefused();

    /// <summary>Holds the conversation open for a command unless shutdown already has.</summary>
    private SessionsLifetime.CommandActivity? TryBeginCommand(bool allowShutdown = false, bool background = false) =>
        lifetime.TryBeginCommand(allowShutdown, background);

    /// <summary>Starts every unit of work a suspended conversation left waiting.</summary>
    private void ResumeDeferredCommands()
    {
        // Work is collected under the lock and started outside it; nothing resumes while shutting
        // down or still suspended.
        Guid[] owed;
        KeyValuePair<Guid, PromptControl>[] controls;
        NativeSession[] views;
        lock (roster.Gate)
        {
            if (lifetime.ShuttingDown || lifetime.CommandsSuspended)
            {
                return;
            }

            owed = executions.PendingRestarts();
            controls = executions.Controls();
            views = executions.Open().OfType<NativeSession>().ToArray();
        }

        pluginRunState?.WakeSessionsReadiness();
        ResumePendingWindowReads();

        communicationQuestions?.Pulse();

        foreach (var sessionId in owed)
        {
            // Started without awaiting; each restart logs its own failure, so one failing restart
            // does not stop the others.
            _ = ResumePrimaryAfterSuspensionAsync(sessionId);
        }

        foreach (var pair in controls)
        {
            _ = ResumePendingModelPreparationAsync(pair.Key, pair.Value);
            _ = WakePromptPumpAsync(pair.Key, pair.Value);
        }

        foreach (var view in views)
        {
            _ = NameFromFirstPromptAsync(view);
        }

        // Preparations are restarted last, after the prompt pumps and naming tasks have been
        // started.
        StartPreparationsToRerun();
    }

    /// <summary>Reruns a directory restart that was withheld during a suspension.</summary>
    private async Task ResumePrimaryAfterSuspensionAsync(Guid sessionId)
    {
        try
        {
            // Any failure is caught and logged here because the caller discards this task.
            await RestartInPrimaryAsync(sessionId).ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            Serilog.Log.Warning("Session {SessionId} directory restart after suspension failed ({ErrorDetails})", sessionId,
                LiveDiagnostics.ExceptionText(failure));
        }
    }

    /// <summary>
    /// Pauses new commands while an archive, suspension, or removal move is under way.
    /// </summary>
    internal SessionManager.CommandSuspension SuspendCommands() =>
        new(this, lifetime.SuspendCommands());

    /// <summary>
    /// Stops the question clock once: the gate serializes stops, and the field is cleared before
    /// disposal so `Pulse` calls made through `?.` find null rather than a disposed clock, while a
    /// second stop returns without doing anything.
    /// </summary>
    private async Task StopQuestionClockAsync()
    {
        await questionClockGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var questions = communicationQuestions;
            if (questions is null)
            {
                return;
            }

            communicationQuestions = null;
            await questions.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            questionClockGate.Release();
        }
    }

    /// <summary>
    /// Records a plugin's message through the store under the workflow gate, then pulses the
    /// question clock, publishes and refreshes queues outside the gate according to the resulting
    /// status.
    /// </summary>
    internal async Task<ConversationMessageResult> SendConversationMessageAsync(
        string pluginId,
        ConversationCommandSource source,
        ConversationMessageRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(request);

        using var command = BeginCommand();
        RequireNewWorkAdmitted();
        // Settings are read before the workflow gate is taken, so the gate is not held across that
        // read.
        var defaults = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
        var questionTimeout = CoreSettings.QuestionTimeout(defaults);
        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        ConversationMessageResult result;
        try
        {
            // A source whose run is no longer current gets Closed, and the store is never reached.
            if (!IsCurrentCommunicationSource(source))
            {
                return new ConversationMessageResult(
                    ConversationCommandStatus.Closed,
                    null,
                    "The captured conversation run is no longer active.");
            }

            result = await store.AcceptConversationMessageAsync(
                pluginId,
                source,
                request,
                clock.GetUtcNow(),
                questionTimeout,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            lifetime.WorkflowGate.Release();
        }

        switch (result.Status)
        {
            case ConversationCommandStatus.Accepted:
            case ConversationCommandStatus.AlreadyAccepted:
            {
                communicationQuestions?.Pulse();
                // AlreadyAccepted still pulses and refreshes the queues but does not publish again,
                // so a retry does not emit a duplicate question event.
                if (result.Status == ConversationCommandStatus.Accepted)
                {
                    // The published question is the one replied to for a reply, the message itself
                    // for a question, and none for other kinds.
                    var questionId = result.Message.Kind == ConversationMessageKind.Reply
                        ? result.Message.ReplyTo!.Value
                        : result.Message.Kind == ConversationMessageKind.Question
                            ? result.Message.Id
                            : default(Guid?);
                    await PublishQuestionAsync(questionId).ConfigureAwait(false);
                }

                // Both the sender's and the recipient's queues are refreshed with
                // `CancellationToken.None`, since the message is already stored.
                await RefreshCommunicationQueueAsync(
                    source.Owner,
                    CancellationToken.None).ConfigureAwait(false);
                await RefreshCommunicationQueueAsync(
                    result.Message.Recipient,
                    CancellationToken.None).ConfigureAwait(false);
                break;
            }
            // Any other status whose message has timed out still publishes that question and
            // refreshes its owner's queue; other statuses are returned as they are.
            case var _ when
                result.Message?.QuestionState == ConversationQuestionState.TimedOut:
            {
                var expired = result.Message;
                communicationQuestions?.Pulse();
                await PublishQuestionAsync(expired.Id).ConfigureAwait(false);
                await RefreshCommunicationQueueAsync(
                    expired.Source.Owner,
                    CancellationToken.None).ConfigureAwait(false);
                break;
            }
        }

        return result;
    }

    /// <summary>Propagates Superseded without falling back to Unavailable.</summary>
    internal async Task<ConversationMessageResult> CancelConversationQuestionAsync(
        string pluginId,
        ConversationCommandSource source,
        Guid questionId,
        long expectedRevision,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(source);

        using var command = BeginCommand();
        // Unlike sending, there is no new-work check; only the current-source check guards the
        // store call.
        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        ConversationMessageResult result;
        try
        {
            if (!IsCurrentCommunicationSource(source))
            {
                return new ConversationMessageResult(
                    ConversationCommandStatus.Closed,
                    null,
                    "The captured conversation run is no longer active.");
            }

            result = await store.CancelConversationQuestionAsync(
                pluginId,
                source,
                questionId,
                expectedRevision,
                clock.GetUtcNow(),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            lifetime.WorkflowGate.Release();
        }

        // Only Accepted and AlreadyAccepted refresh the owner's queue; only Accepted publishes, so
        // a retry emits no second event.
        if (result.Status is ConversationCommandStatus.Accepted
            or ConversationCommandStatus.AlreadyAccepted)
        {
            communicationQuestions?.Pulse();
            if (result.Status == ConversationCommandStatus.Accepted)
            {
                await PublishQuestionAsync(questionId).ConfigureAwait(false);
            }

            await RefreshCommunicationQueueAsync(
                source.Owner,
                CancellationToken.None).ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// Expires every due question, publishes each one, and refreshes the queues of their owners.
    /// </summary>
    private async Task<bool> ExpireCommunicationQuestionsAsync(
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // False tells the caller that nothing was expired because shutdown has begun or no command
        // could start.
        using var command = TryBeginCommand();
        if (command is null || lifetime.ShuttingDown)
        {
            return false;
        }

        IReadOnlyList<ConversationMessageSnapshot> expired;
        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            expired = await store.ExpireConversationQuestionsAsync(
                now, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            lifetime.WorkflowGate.Release();
        }

        // Questions are published one by one; each owner's queue is then refreshed once, even when
        // that owner had several questions expire.
        foreach (var question in expired)
        {
            await PublishQuestionAsync(question.Id).ConfigureAwait(false);
        }

        foreach (var owner in expired.Select(question => question.Source.Owner).Distinct())
        {
            await RefreshCommunicationQueueAsync(owner, cancellationToken).ConfigureAwait(false);
        }

        return true;
    }
}
