/*
 * This code adds the tool-return queue, host-restart preparation, plugin-raised human questions,
 * session lifecycle status writes and roster reordering to the session manager. Most write paths
 * make one `store` call first, then mirror the returned snapshot into in-memory state under
 * `roster.Gate`, then run follow-ups such as attention refresh, question display or pump starts.
 * The three `IToolReturnSource` members each wait on the owner's prompt-control gate and release
 * it in `finally`. `hostRestarts` is shared by the restart methods and is only touched under its
 * own lock. Reorders run through `WriteRosterAsync`, and notifications are published only when the
 * write reports `Applied`.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>The host's live roster of persisted conversations.</summary>
public sealed partial class SessionManager : ICoreSessions, IToolReturnSource
{
    /// <summary>
    /// Stores a tool-return text for the session and returns the id of the stored input.
    /// `RecoverQueuesOnceAsync` is awaited before the queue command starts. The store write, the
    /// queue observation and the pump start all run inside the callback given to
    /// `RunQueueCommandAsync`, so the pump receives that command's `control`.
    /// </summary>
    internal async Task<Guid> EnqueueToolReturnAsync(
        Guid sessionId,
        string invocationId,
        string text,
        CancellationToken cancellationToken = default
    )
    {
        // The discard keeps the command scope alive until the method returns, so it covers both
        // awaited calls below.
        using var _ = BeginCommand(false);
        await RecoverQueuesOnceAsync(cancellationToken).ConfigureAwait(false);
        return await RunQueueCommandAsync(
                sessionId,
                async control =>
                {
                    var change = await store
                        .EnqueueToolReturnAsync(new(sessionId), invocationId, text, cancellationToken)
                        .ConfigureAwait(false);
                    // The snapshot returned by the store is applied to in-memory state before the
                    // pump starts, so the pump sees the new input.
                    var input = ObserveQueue(change);
                    StartPromptPump(sessionId, control);
                    return input.Id;
                },
                cancellationToken
            )
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Repeated calls with the same `upgradeId` return the preparation id already registered and do
    /// not suspend work a second time. If any other upgrade holds an entry, the call throws.
    /// Otherwise work is suspended and validated, and only then is a fresh preparation id
    /// registered.
    /// </summary>
    internal async Task<HostRestartPreparation> PrepareHostRestartAsync(
        Guid upgradeId,
        CancellationToken cancellationToken = default
    )
    {
        lock (hostRestarts)
        {
            foreach (var (preparationId, held) in hostRestarts)
                if (held.UpgradeId == upgradeId)
                    return new(preparationId);
            if (hostRestarts.Count != 0)
                throw new InvalidOperationException("Another host upgrade holds the restart.");
        }
        // The suspension is awaited outside the lock because `await` is not allowed inside a
        // `lock` block.
        var suspension = await SuspendWorkAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // If validation or the resume read throws, the suspension is disposed and the
            // exception rethrown, so a failed preparation leaves no entry in `hostRestarts`.
            await suspension.ValidateRunCompletionAsync(cancellationToken).ConfigureAwait(false);
            var resumed = await store.ReadResumeSessionsAsync(cancellationToken).ConfigureAwait(false);
            logger.Information(
                "Host upgrade {UpgradeId} restarts with sessions {SessionIds} saved for resume",
                upgradeId,
                resumed.Select(owner => owner.Id).ToArray()
            );
        }
        catch
        {
            await suspension.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        // The returned id is a new GUID and is distinct from `upgradeId`. `CancelHostRestartAsync`
        // expects this id, not the upgrade id.
        var id = Guid.NewGuid();
        lock (hostRestarts)
            hostRestarts[id] = (upgradeId, suspension);
        return new(id);
    }

    /// <summary>
    /// Removes the entry under the lock and disposes its suspension outside it. An unknown or
    /// already-cancelled id does nothing. Scheduling is reactivated only when an entry was actually
    /// removed.
    /// </summary>
    internal async Task CancelHostRestartAsync(
        Guid preparationId,
        CancellationToken cancellationToken = default
    )
    {
        WorkSuspension? held = null;
        lock (hostRestarts)
            if (hostRestarts.Remove(preparationId, out var suspension))
                held = suspension.Suspension;
        if (held is not null)
        {
            await held.DisposeAsync().ConfigureAwait(false);
            await ActivateSchedulingAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Built-in question families hidden from the user.</summary>
    public IReadOnlySet<string> HiddenQuestionFamilies =>
        workers.DisabledFamilies().ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Callers are checked in order: argument validation, conversation kind, then, under
    /// `lifetime.WorkflowGate`, whether the source's run is still current, and finally the store
    /// write. Follow-ups run only after the gate is released, and only for an `Accepted` result
    /// that carries a question.
    /// </summary>
    internal async Task<HumanQuestionResult> AskHumanAsync(
        string pluginId,
        ConversationCommandSource source,
        JsonElement payload,
        Guid? relatedQuestionId,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(source);
        // Only top-level Project and Session conversations may ask the user; workers and unknown owners are
        // refused before any gate is taken.
        if (roster.Sessions.GetValueOrDefault(source.Owner.Id)?.Kind is not (ConversationKind.Project or ConversationKind.Session))
            return new(ConversationCommandStatus.Forbidden, null, WorkerAskRefused);
        using var _ = BeginCommand(false);
        // The gate is held across the currency check and the store write, and the `finally`
        // releases it on the early `Closed` return as well.
        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        HumanQuestionResult result;
        try
        {
            // A source whose run is no longer current gets Closed rather than a question tied to
            // a finished run.
            if (!IsCurrentCommunicationSource(source))
                return new(
                    ConversationCommandStatus.Closed,
                    null,
                    AskingRunEnded
                );
            result = await store.AskHumanAsync(
                    source.Owner.Id, source.RunId, source.InvocationId, pluginId, payload,
                    relatedQuestionId, clock.GetUtcNow(), cancellationToken
                )
                .ConfigureAwait(false);
        }
        finally
        {
            lifetime.WorkflowGate.Release();
        }
        // `RelatedQuestionId` decides whether `communicationQuestions` is pulsed. The other three
        // follow-ups run for every accepted question.
        if (result is not null && result.Status is ConversationCommandStatus.Accepted
            && result.Question is { } asked)
        {
            // `CancellationToken.None` is used because the question is already stored, so caller
            // cancellation must not skip the attention refresh.
            await RefreshQuestionAttentionAsync(asked.SessionId, CancellationToken.None).ConfigureAwait(false);
            if (asked.RelatedQuestionId is not null)
                communicationQuestions?.Pulse();
            ShowQuestion(asked);
            Raise(null, asked.SessionId);
        }
        return result;
    }

    /// <summary>
    /// Closes a plugin's question along one of three paths. If the question is not open for this
    /// plugin, the store is asked to close it with no expected run and its result is returned
    /// unchanged. A dismissal for a session that is being cleared is closed directly, without
    /// starting a pump. Every other outcome is closed inside the session's queue command, with the
    /// session's running run as the expected run.
    /// </summary>
    internal async Task<HumanQuestionResult> CloseHumanQuestionAsync(
        string pluginId,
        Guid questionId,
        HumanQuestionOutcome outcome,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(outcome);
        using var _ = BeginCommand(false);
        await RecoverQueuesOnceAsync(cancellationToken).ConfigureAwait(false);
        var installed = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
        // The timeout comes from the installed settings and is passed to every close call below.
        var timeout = CoreSettings.QuestionTimeout(installed);
        // `SingleOrDefault` throws if two open questions for this plugin share `questionId`. That
        // exception is thrown before the `try`, so it is not mapped to `Forbidden`.
        var open = (await store.ReadOpenHumanQuestionsAsync(pluginId, cancellationToken)
                .ConfigureAwait(false))
            .SingleOrDefault(question => question.Id == questionId);
        try
        {
            // The store result's `Value` is returned as is, so a question that is unknown or
            // already closed gets whatever status the store reports.
            if (open is null)
                return (await store.CloseHumanQuestionAsync(
                        questionId, pluginId, outcome, null, timeout, clock.GetUtcNow(), cancellationToken
                    )
                    .ConfigureAwait(false))
                    .Value!;
            // A dismissed outcome for a session that is being cleared is closed directly, outside the
            // session's queue command, and no prompt pump is started for it.
            if (outcome.State is HumanQuestionState.Dismissed && IsClearing(open.SessionId))
            {
                var change = await store
                    .CloseHumanQuestionAsync(
                        questionId,
                        pluginId,
                        outcome,
                        null,
                        timeout,
                        clock.GetUtcNow(),
                        cancellationToken
                    )
                    .ConfigureAwait(false);
                var outcomeResult = ObserveQueue(change);
                if (outcomeResult is { Status: ConversationCommandStatus.Accepted }
                    && outcomeResult.Question is { } closedQuestion)
                {
                    await RefreshQuestionAttentionAsync(
                            closedQuestion.SessionId, CancellationToken.None)
                        .ConfigureAwait(false);
                    ShowQuestion(closedQuestion);
                    if (closedQuestion.RelatedQuestionId is not null)
                        communicationQuestions?.Pulse();
                }
                return outcomeResult;
            }
            return await RunQueueCommandAsync(
                    open.SessionId,
                    async control =>
                    {
                        // The expected run is `null` when the session is not open in memory. A
                        // non-null value is passed to the store along with the close.
                        var expectedRun = OpenSession(open.SessionId)?.RunningRunId;
                        var change = await store
                            .CloseHumanQuestionAsync(
                                questionId,
                                pluginId,
                                outcome,
                                expectedRun,
                                timeout,
                                clock.GetUtcNow(),
                                cancellationToken
                            )
                            .ConfigureAwait(false);
                        var result = ObserveQueue(change);
                        if (result is not { Status: ConversationCommandStatus.Accepted } ||
                            result.Question is not { } closed)
                            return result;
                        await RefreshQuestionAttentionAsync(closed.SessionId, CancellationToken.None)
                            .ConfigureAwait(false);
                        ShowQuestion(closed);
                        if (closed.RelatedQuestionId is not null)
                            communicationQuestions?.Pulse();
                        // Only this queue path starts the prompt pump, and it does so after the
                        // closed question has been refreshed and shown.
                        StartPromptPump(closed.SessionId, control);
                        return result;
                    },
                    cancellationToken
                )
                .ConfigureAwait(false);
        }
        catch (KeyNotFoundException)
        {
            // Any `KeyNotFoundException` raised inside the `try`, including one from inside the
            // queue command, becomes a `Forbidden` result instead of an exception.
            return new(ConversationCommandStatus.Forbidden, null, NotThisFeature);
        }
    }

    /// <summary>
    /// A pass-through read that checks only that `pluginId` is not blank.
    /// </summary>
    internal Task<IReadOnlyList<HumanQuestionSnapshot>> ReadOpenHumanQuestionsAsync(
        string pluginId,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        return store.ReadOpenHumanQuestionsAsync(pluginId, cancellationToken);
    }

    /// <summary>
    /// Claims the owner's pending tool returns for this run and turn while holding the owner's
    /// prompt-control gate. Each claim becomes a `PendingToolReturn` carrying the input id, claim
    /// id and text, with `Peer` copied from the input's origin. The caller later passes these to
    /// `AcceptAsync` or `SettleAsync`.
    /// </summary>
    async Task<IReadOnlyList<PendingToolReturn>> IToolReturnSource.TakeAsync(
        ConversationOwner owner,
        Guid runId,
        string turnId,
        CancellationToken cancellationToken
    )
    {
        var control = await ToolReturnGateAsync(owner, cancellationToken).ConfigureAwait(false);
        try
        {
            var change = await store
                .ClaimToolReturnsAsync(owner, runId, turnId, cancellationToken)
                .ConfigureAwait(false);
            var claims = ObserveQueue(change);
            return [.. claims.Select(claim => new PendingToolReturn(
                    claim.Input.Id, claim.ClaimId, claim.Input.Input.Text
                )
                { Peer = claim.Input.Origin.Peer })];
        }
        finally
        {
            if (control is not null)
                ReleasePromptControl(control);
        }
    }

    /// <summary>
    /// Resolves each returned item as `Accepted` for `turnId`, one store call per item, under the
    /// owner's gate. Items are processed in list order. If an item throws, the items before it stay
    /// resolved and the rest are not processed.
    /// </summary>
    async Task IToolReturnSource.AcceptAsync(
        ConversationOwner owner,
        string turnId,
        IReadOnlyList<PendingToolReturn> returns,
        CancellationToken cancellationToken
    )
    {
        var control = await ToolReturnGateAsync(owner, cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var accepted in returns)
            {
                // An input that no longer exists stops the loop with `KeyNotFoundException`.
                var input = await store.ReadInputAsync(accepted.InputId, cancellationToken)
                    .ConfigureAwait(false) ??
                    throw new KeyNotFoundException("The tool-return input does not exist.");
                // `Single` throws `InvalidOperationException` when no attempt matches the claim
                // id, or when several do.
                var attempt = input.Attempts.Single(item => item.ClaimId == accepted.ClaimId);
                ObserveQueue(owner, await store.ResolveClaimsAsync(
                        owner,
                        [
                            new StoredPromptClaim(
                                input, attempt.ClaimId, attempt.RunId, attempt.LlmTurnId
                            ),
                        ],
                        InputAcceptance.Accepted,
                        turnId,
                        null,
                        cancellationToken
                    )
                    .ConfigureAwait(false));
                // An accepted input is recorded in `control.Returned` with its attempt's run id,
                // but only while the control is not closed and `RunInputFor` yields a value for
                // the input.
                if (control is not null && !control.Closed &&
                    RunInputFor(input) is { } runInput)
                    control.Returned.Add((attempt.RunId, runInput));
            }
        }
        finally
        {
            if (control is not null)
                ReleasePromptControl(control);
        }
    }

    /// <summary>
    /// Settles the run's tool returns with `outcome` and starts the owner's prompt pump under the
    /// same gate. `ObserveWorkStopProgress` runs after the gate is released, and only when
    /// settlement did not throw.
    /// </summary>
    async Task IToolReturnSource.SettleAsync(
        ConversationOwner owner,
        Guid runId,
        InputRunOutcome outcome,
        CancellationToken cancellationToken
    )
    {
        var control = await ToolReturnGateAsync(owner, cancellationToken).ConfigureAwait(false);
        try
        {
            ObserveQueue(owner, await store
                .SettleToolReturnsAsync(owner, runId, outcome, cancellationToken)
                .ConfigureAwait(false));
            if (control is not null)
                StartPromptPump(owner.Id, control);
        }
        finally
        {
            if (control is not null)
                ReleasePromptControl(control);
        }
        ObserveWorkStopProgress();
    }

    private void ObserveQueue(ConversationOwner owner, StoredPromptQueueSnapshot queue) =>
        ObserveQueue(owner.Id, queue);

    /// <summary>
    /// Returns the owner's control with its gate already entered. Every caller must release it
    /// through `ReleasePromptControl`, which the three callers above do in `finally`.
    /// </summary>
    private async Task<PromptControl> ToolReturnGateAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken
    )
    {
        var control = PromptControlFor(owner.Id);
        await control.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return control;
    }

    /// <summary>
    /// The attention evidence is read outside `roster.Gate`, with the current hidden families
    /// excluded. Only applying the evidence happens inside the gate, which keeps the store await
    /// out of the lock.
    /// </summary>
    private async Task RefreshQuestionAttentionAsync(
        Guid sessionId,
        CancellationToken cancellationToken
    )
    {
        var evidence = await store.ReadSessionAttentionAsync(
                sessionId, HiddenQuestionFamilies, cancellationToken
            )
            .ConfigureAwait(false);
        using (roster.Gate.EnterScope())
            ObserveAttention(sessionId, evidence);
    }

    /// <summary>
    /// Nothing is shown when the session is not open in memory.
    /// </summary>
    private void ShowQuestion(HumanQuestionSnapshot question) =>
        OpenSession(question.SessionId)?.ShowQuestion(
            question.RunId,
            question.InvocationId,
            new HumanQuestionView(question.State, question.AnswerDisplay)
        );

    /// <summary>
    /// The status is read under `roster.Gate`, the same lock `ActivateSchedulingAsync` uses to
    /// write it.
    /// </summary>
    internal SessionManagerStatus Status
    {
        get
        {
            using (roster.Gate.EnterScope())
                return managerStatus;
        }
    }

    /// <summary>
    /// Admission counts as held for every status other than `Ready`.
    /// </summary>
    private bool AdmissionHeld => Status != SessionManagerStatus.Ready;

    /// <summary>
    /// Throws `ObjectDisposedException` during shutdown. Otherwise it sets `Ready` under the gate
    /// and then reopens admission outside the gate, because that call is awaited.
    /// </summary>
    internal async Task ActivateSchedulingAsync()
    {
        using (roster.Gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
            managerStatus = SessionManagerStatus.Ready;
        }
        await ReopenAdmissionAsync().ConfigureAwait(false);
        // Ready now: what core.sessions refused while it was not (a clear-participant report) is sent again.
        pluginRunState?.WakeSessionsReadiness();
    }

    /// <summary>
    /// A missing lifecycle becomes `KeyNotFoundException` rather than a `null` result.
    /// </summary>
    private async Task<StoredSessionLifecycle> RequireSessionLifecycleAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken
    ) =>
        await store.ReadSessionLifecycleAsync(owner, cancellationToken)
            .ConfigureAwait(false) ??
        throw new KeyNotFoundException("The conversation does not exist.");

    /// <summary>
    /// The value returned by the store, not the argument, is mirrored into memory and returned, so
    /// callers see the stored revision.
    /// </summary>
    private async Task<StoredSessionLifecycle> SaveSessionLifecycleAsync(
        StoredSessionLifecycle lifecycle,
        CancellationToken cancellationToken = default
    )
    {
        var saved = await store.SetSessionLifecycleAsync(lifecycle, cancellationToken)
            .ConfigureAwait(false);
        ObserveSessionLifecycle(saved);
        return saved;
    }

    /// <summary>
    /// Ignores lifecycles older than the roster's copy. For example, with a stored revision of 5:
    /// revision 4 is ignored. Revision 5 with the same status only calls `ObserveStatus` on the
    /// open session. Revision 6 also rewrites the roster entry, bumps the roster by 1 and wakes
    /// owners waiting on it.
    /// </summary>
    private void ObserveSessionLifecycle(StoredSessionLifecycle lifecycle)
    {
        using (roster.Gate.EnterScope())
        {
            if (roster.Sessions.TryGetValue(lifecycle.Owner.Id, out var stored) &&
                lifecycle.Revision >= stored.LifecycleRevision)
            {
                // `ObserveStatus` runs whenever the revision is not older, even if nothing
                // changed.
                OpenSession(stored.Id)?.ObserveStatus(lifecycle.Status);
                if (stored.Status != lifecycle.Status ||
                    stored.LifecycleRevision != lifecycle.Revision)
                {
                    roster.RememberSession(stored with
                    {
                        Status = lifecycle.Status,
                        LifecycleRevision = lifecycle.Revision,
                        ProjectStopOwnerId = lifecycle.ProjectStopOwnerId,
                    });
                    roster.Bump(1);
                    WakeAwaitingOwners(lifecycle.Owner.Id);
                }
            }
        }
    }

    /// <summary>
    /// Moves a worker's lifecycle to `Idle` unless it is missing, `Stopped` or already `Idle`. A
    /// concurrency conflict reloads the lifecycle and tries again, with no retry limit and no
    /// cancellation. Any other exception propagates.
    /// </summary>
    private async Task FinishWorkerTaskStatusAsync(Guid workerId)
    {
        var owner = new ConversationOwner(workerId);
        while (true)
        {
            var lifecycle = await store.ReadSessionLifecycleAsync(owner, CancellationToken.None)
                .ConfigureAwait(false);
            if (lifecycle is null || lifecycle.Status is SessionStatus.Stopped or SessionStatus.Idle)
                return;
            try
            {
                await SaveSessionLifecycleAsync(lifecycle with { Status = SessionStatus.Idle })
                    .ConfigureAwait(false);
            }
            catch (SessionStoreConcurrencyException)
            {
                // Reload the worker lifecycle and retry the completion duty.
                continue;
            }
            return;
        }
    }

    /// <summary>
    /// A read-modify-write with no retry, so a `SessionStoreConcurrencyException` from the save
    /// reaches the caller.
    /// </summary>
    private async Task SetSessionStatusAsync(
        ConversationOwner owner,
        SessionStatus status,
        CancellationToken cancellationToken
    )
    {
        var lifecycle = await RequireSessionLifecycleAsync(owner, cancellationToken)
            .ConfigureAwait(false) with
        {
            Status = status,
        };
        await SaveSessionLifecycleAsync(lifecycle, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only `StartingUp` moves to `Idle`, so calling this on a session that has already left
    /// start-up changes nothing.
    /// </summary>
    private async Task FinishSessionInitializationAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken
    )
    {
        var lifecycle = await RequireSessionLifecycleAsync(owner, cancellationToken)
            .ConfigureAwait(false);
        if (lifecycle.Status == SessionStatus.StartingUp)
            await SaveSessionLifecycleAsync(
                    lifecycle with { Status = SessionStatus.Idle },
                    cancellationToken
                )
                .ConfigureAwait(false);
    }

    /// <summary>
    /// A plugin rearranged projects: land the storage commit, then hold the roster queue and
    /// every open owner's command queue until the order has landed in memory.
    /// </summary>
    public Task<RosterReorderResult> ReorderProjectAsync(
        Guid projectId,
        int position,
        CancellationToken cancellationToken = default
    ) =>
        RunOwnerLifecycleAsync(
            notifications => ReorderAsync(notifications, async () =>
                {
                    // The order is refreshed only when the store reports `Applied`, so a refused
                    // or unchanged reorder leaves the roster untouched.
                    var result = await store
                        .ReorderProjectAsync(projectId, position, cancellationToken)
                        .ConfigureAwait(false);
                    if (result.Status == RosterReorderStatus.Applied)
                        await RefreshProjectOrderAsync().ConfigureAwait(false);
                    return result;
                }, message =>
                {
                    // A store failure is reported against the project, not the session.
                    ReportProjectStoreError(projectId, message);
                    return;
                }
            ),
            cancellationToken,
            false
        );

    /// <summary>A plugin rearranged sessions: as <see cref="ReorderProjectAsync"/>, per owner.</summary>
    public Task<RosterReorderResult> ReorderSessionAsync(
        Guid sessionId,
        int position,
        CancellationToken cancellationToken = default
    ) =>
        RunOwnerLifecycleAsync(
            notifications => ReorderAsync(notifications, async () =>
                {
                    var result = await store
                        .ReorderSessionAsync(sessionId, position, cancellationToken)
                        .ConfigureAwait(false);
                    // The project id is looked up in the roster after the store write. If the
                    // session is unknown or has no project, the session order is not refreshed,
                    // even when the write reports `Applied`.
                    Guid? projectId;
                    using (roster.Gate.EnterScope())
                        projectId = roster.Sessions.GetValueOrDefault(sessionId)?.ProjectId;
                    if (result.Status == RosterReorderStatus.Applied && projectId is { } project)
                        await RefreshSessionOrderAsync(project).ConfigureAwait(false);
                    return result;
                }, message =>
                {
                    // A store failure is reported against the session.
                    ReportStoreError(sessionId, message);
                    return;
                }
            ),
            cancellationToken,
            false
        );

    /// <summary>Performs one arrangement write without changing scheduler state.</summary>
    private async Task<RosterReorderResult> ReorderAsync(
        List<Action> notifications,
        Func<Task<RosterReorderResult>> write,
        Action<string> failed
    )
    {
        // A write failure is passed to `failed` by the roster queue, so no notification is
        // deferred for it.
        var result = await WriteRosterAsync(write, failed).ConfigureAwait(false);
        // Only a successful write publishes the landed order.
        if (result.Status == RosterReorderStatus.Applied)
            await DeferOwnerNotificationAsync(notifications).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Runs a roster write through the serialized roster queue, waiting for its landing so a
    /// write-boundary failure can reach the caller.
    /// </summary>
    private async Task<T> WriteRosterAsync<T>(
        Func<Task<T>> write,
        Action<string> failed
    )
    {
        // `result` is read only after `landing` completes. It holds what the write stored, or the
        // default value if the landing completes before the write has assigned it.
        T result = default!;
        // `RunContinuationsAsynchronously` keeps the code after the `await` below from running
        // inline on whatever thread completes the landing.
        var landing = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously
        );
        Enqueue(async () =>
            {
                result = await write().ConfigureAwait(false);
            }, failed, landing);
        await landing.Task.ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Rows whose project is not in the roster are ignored. Only rows whose position or revision
    /// differs are remembered, each with its own `Bump(1)`. For example, three rows with one
    /// changed produce a single bump.
    /// </summary>
    private void ApplyProjectOrder(IReadOnlyList<StoredProject> rows)
    {
        using (roster.Gate.EnterScope())
            foreach (var row in rows)
                if (roster.Projects.FirstOrDefault(project => project.Id == row.Id) is { } project &&
                    (project.Position != row.Position || project.Revision != row.Revision))
                {
                    roster.RememberProject(project with { Position = row.Position, Revision = row.Revision });
                    roster.Bump(1);
                }
    }

    /// <summary>
    /// This follows the same rules as `ApplyProjectOrder`, matching sessions by id through the
    /// dictionary rather than by a linear search.
    /// </summary>
    private void ApplySessionOrder(IReadOnlyList<StoredSession> rows)
    {
        using (roster.Gate.EnterScope())
            foreach (var row in rows)
                if (roster.Sessions.GetValueOrDefault(row.Id) is { } session &&
                    (session.Position != row.Position || session.Revision != row.Revision))
                {
                    roster.RememberSession(session with { Position = row.Position, Revision = row.Revision });
                    roster.Bump(1);
                }
    }

    // Refresh order-only changes without entering the roster queue.
    private async Task RefreshProjectOrderAsync() =>
        ApplyProjectOrder(await store.ListProjectsAsync(true, CancellationToken.None).ConfigureAwait(false));

    /// <summary>
    /// Only the given project's sessions are re-read, and the read uses `CancellationToken.None`,
    /// so a reorder that has landed is always mirrored.
    /// </summary>
    private async Task RefreshSessionOrderAsync(Guid projectId) =>
        ApplySessionOrder(
            await store.ListSessionsAsync(
                    projectId, true, default, CancellationToken.None
                )
                .ConfigureAwait(false)
        );
}
