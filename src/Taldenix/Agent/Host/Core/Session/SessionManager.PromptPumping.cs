/*
 * Drains a session's stored prompt queue one run at a time. Each pass takes the prompt control's
 * gate and checks that the session may still run. It then reads the queue and does one of three
 * things: claims the next pending input, enqueues and claims an input that a continuation handler
 * returned, or records that the queue is idle so handlers can be asked. Claimed runs execute after
 * the gate is released, and their settlement and cleanup take the gate again. With a worker
 * execution, the loop also weighs the worker's idle and continuation state and commits the worker
 * once nothing is left to run. Failures are rethrown to the worker's caller instead of only
 * stopping the pump.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager :
    ICoreSessions,
    IAsyncDisposable,
    IChangeNotifier,
    ISessionManager,
    IToolReturnSource
{
    /// <summary>
    /// Runs until a stop condition breaks the loop. Stop conditions include a closed control,
    /// shutdown, a busy session, a restart, a blocked workspace, a failure, or a committed worker.
    /// Each time the pump stops itself it clears control.Pump.
    /// </summary>
    private async Task PumpPromptsAsync
        (Guid sessionId, PromptControl control, OwnedWorkerExecution? worker = null)
    {
        (string Text, PromptInput Input, IReadOnlyList<
            PreparedAttachmentPreview> Attachments)? idleContinuation = null;
        // idleContinuation holds an input from a continuation handler until a later pass enqueues
        // it. asked is true once handlers have been asked since the last run began. keepWaiting is
        // true when a worker's handlers answered with no run but asked to keep waiting.
        var asked = false;
        var keepWaiting = false;
        while (true)
        {
            if (worker is not null)
            {
                // Worker cancellation ends the pump with an exception before the gate is taken.
                worker.Cancellation.Token.ThrowIfCancellationRequested();
                ConversationIdle? workerIdle = null;
                if (!idleContinuation.HasValue)
                {
                    // A new idle notice is fetched only when no continuation is waiting. The third
                    // argument is true only after handlers were asked and did not ask to keep
                    // waiting.
                    workerIdle = await TakeWorkerIdleAsync(
                        control,
                        worker,
                        asked && !keepWaiting)
                        .ConfigureAwait(false);
                }

                if (workerIdle is not null)
                {
                    asked = true;
                    var continued = await AskContinuationAsync(workerIdle)
                        .ConfigureAwait(false);
                    idleContinuation = continued.Run;
                    // keepWaiting is set only when the answer carries no run, so a returned run
                    // always takes priority.
                    keepWaiting = !continued.Run.HasValue && continued.KeepWaiting;
                }
                else if (worker.FinishResponse is not null ||
                    !Continuations.HasHandlers)
                {
                    // With a finish response already set, or no handlers to ask, there is nothing
                    // left to wait for.
                    keepWaiting = false;
                }

                if (!idleContinuation.HasValue && !keepWaiting)
                {
                    // The worker is committed once nothing is left to run or wait for. The loop
                    // ends only if the commit produced Committed; otherwise the queue is checked
                    // as usual.
                    await CommitWorkerExecutionAsync(worker, true).ConfigureAwait(false);
                    if (worker.Committed is not null)
                    {
                        break;
                    }
                }
            }

            // These values are set while the gate is held and used after it is released. work
            // being non-null means a run was begun.
            var waitForWake = false;
            ConversationIdle? idle = null;
            IReadOnlyList<StoredPromptClaim> claims = [];
            DateTimeOffset observedAt = default;
            NativeSession? acquiredRuntime = null;
            CancellationTokenSource? work = null;
            SessionsLifetime.CommandActivity? lease = null;
            // Every exit from the guarded block, whether by break, continue or throw, passes
            // through the finally below, which calls ReleasePromptControl.
            await control.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (control.Closed || lifetime.ShuttingDown || AdmissionHeld)
                {
                    control.Pump = null;
                    break;
                }

                if (worker is null)
                {
                    // A pump without a worker needs a command lease. If a run starts, the lease is
                    // kept until that run's cleanup; otherwise it is disposed as this block exits.
                    lease = TryBeginCommand(false, false);
                    if (lease is null)
                    {
                        control.Pump = null;
                        break;
                    }
                }

                var owner = RequirePromptOwner(sessionId, control);
                if (OpenSession(sessionId)?.Busy == true)
                {
                    control.Pump = null;
                    break;
                }

                // Restart and start checks are made under roster.Gate so they agree with
                // executions' state.
                lock (roster.Gate)
                {
                    if (executions.RestartPending(sessionId) ||
                        executions.Starting(sessionId))
                    { control.Pump = null; break; }
                }

                // A missing session throws here. The catch below reports it through
                // FailPromptPumpAsync and stops the pump.
                var session = await store.ReadSessionAsync(owner.Id, CancellationToken.None)
                    .ConfigureAwait(false) ??
                    throw new KeyNotFoundException(
                        "The queued input's session does not exist.");
                if (session.WorkspaceBlocked)
                { control.Pump = null; break; }
                var queue = await store.ReadQueueAsync(
                    new ConversationOwner(sessionId), CancellationToken.None)
                    .ConfigureAwait(false);
                ObserveQueue(sessionId, queue);
                // Held inputs, or a next item that is not waiting (Pending), mean nothing can be
                // claimed now. Plugins may be asked to continue only when the queue is otherwise
                // truly idle.
                if (control.Held.Count > 0 || queue.NextEligible?.State != PromptState.Pending)
                {
                    // Handlers may continue only when nothing is held, the queue has no next
                    // eligible item, it is neither paused nor holding a question, the worker has
                    // no finish response, and no person is awaited.
                    var mayContinue = Continuations.HasHandlers &&
                        control.Held.Count == 0 &&
                        queue.NextEligible is null &&
                        !queue.Paused &&
                        !queue.QuestionHeld &&
                        worker?.FinishResponse is null &&
                        !AwaitsPerson(sessionId);
                    // With AskAgain set, a held continuation is stale and is dropped. A worker
                    // restarts the loop to fetch a fresh idle notice. Without a worker, control
                    // falls to the re-ask branch below, which AskAgain satisfies.
                    if (mayContinue && idleContinuation.HasValue && control.AskAgain)
                    { idleContinuation = null; if (worker is not null) { continue; } }
                    if (mayContinue && idleContinuation.HasValue)
                    {
                        var appended = idleContinuation.Value;
                        idleContinuation = null;
                        // A worker reuses its own runtime; otherwise one is opened for the
                        // session.
                        acquiredRuntime = worker?.Runtime ?? await
                            OpenRuntimeAsync(session, CancellationToken.None)
                            .ConfigureAwait(false);
                        if (acquiredRuntime.Busy)
                        { control.Pump = null; break; }
                        if (await HasIncompatibleSessionProcessesAsync(sessionId)
                                .ConfigureAwait(false))
                        { control.Pump = null; break; }
                        // The continuation is stored as a queued input. It is run only if it
                        // became the next eligible item; otherwise it is removed and the pass is
                        // retried.
                        var adoptedOutcome = await store.EnqueueFromFeatureAsync(
                            new ConversationOwner(sessionId),
                            appended.Text,
                            appended.Input,
                            appended.Attachments).ConfigureAwait(false);
                        ObserveQueue(sessionId, adoptedOutcome.Queue);
                        if (adoptedOutcome.Queue.NextEligible?.Input.Id !=
                            adoptedOutcome.Value.Id)
                        {
                            await RemoveContinuationAsync(
                                sessionId,
                                adoptedOutcome.Value.Id).ConfigureAwait(false);
                            continue;
                        }
                        try
                        {
                            // The claim uses the revision returned by the enqueue. A concurrency
                            // conflict counts as no claim, so the continuation is removed below.
                            claims = ObserveQueue(
                                await store.TryClaimAsync(
                                    new ConversationOwner(sessionId),
                                    adoptedOutcome.Queue.Revision,
                                    Guid.NewGuid(),
                                    null).ConfigureAwait(false));
                        }
                        catch (SessionStoreConcurrencyException)
                        {
                            claims = [];
                        }
                        if (claims.Count == 0)
                        {
                            await RemoveContinuationAsync(
                                sessionId,
                                adoptedOutcome.Value.Id).ConfigureAwait(false);
                            continue;
                        }
                        observedAt = clock.GetUtcNow();
                        lock (roster.Gate)
                        {
                            control.RunStarted = observedAt;
                        }
                        // Resetting asked lets handlers be asked again once this run settles.
                        asked = false;
                        work = await BeginClaimedRunAsync(
                            sessionId,
                            control,
                            worker).ConfigureAwait(false);
                    }
                    else if (mayContinue && worker is null && (!asked || control.AskAgain))
                    {
                        asked = true;
                        // Only the idle notice is taken here. Handlers are asked at the later
                        // step, after the gate has been released.
                        idle = await TakeIdleAsync(
                            control,
                            owner,
                            queue).ConfigureAwait(false);
                    }
                    else
                    {
                        // A worker that dropped a continuation rechecks at once. Otherwise it
                        // sleeps until woken. A pump without a worker simply stops.
                        var hadContinuation = idleContinuation.HasValue;
                        idleContinuation = null;
                        if (worker is null)
                        {
                            control.Pump = null;
                            break;
                        }
                        if (hadContinuation)
                        {
                            continue;
                        }
                        waitForWake = true;
                    }
                }
                else
                {
                    // The next item is pending and nothing is held, so it is claimed directly and
                    // any continuation is discarded.
                    idleContinuation = null;
                    acquiredRuntime = worker?.Runtime ?? await
                        OpenRuntimeAsync(session, CancellationToken.None)
                        .ConfigureAwait(false);
                    if (acquiredRuntime.Busy)
                    { control.Pump = null; break; }
                    if (await HasIncompatibleSessionProcessesAsync(sessionId)
                            .ConfigureAwait(false))
                    { control.Pump = null; break; }
                    try
                    {
                        // A conflict or an empty claim retries from the top with a fresh read of
                        // the queue.
                        claims = ObserveQueue(
                            await store.TryClaimAsync(
                                new ConversationOwner(sessionId),
                                queue.Revision,
                                Guid.NewGuid(),
                                null).ConfigureAwait(false));
                    }
                    catch (SessionStoreConcurrencyException)
                    { continue; }
                    if (claims.Count == 0) continue;
                    observedAt = clock.GetUtcNow();
                    lock (roster.Gate) control.RunStarted = observedAt;
                    asked = false;
                    work = await BeginClaimedRunAsync(sessionId, control, worker)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception failure)
            {
                // For a worker, the failure is also rethrown so its caller observes it. The
                // finally block still runs first.
                await FailPromptPumpAsync(sessionId, failure).ConfigureAwait(false);
                control.Pump = null;
                if (worker is not null) throw;
                break;
            }
            finally
            {
                // The lease is disposed here only when no run began. A begun run keeps the lease
                // until its cleanup.
                if (work is null)
                {
                    lease?.Dispose();
                }

                ReleasePromptControl(control);
            }

            // Handlers are asked after the gate is released. Any run they return is enqueued on
            // the next pass. This path ignores KeepWaiting.
            if (idle is not null)
            {
                var continued = await AskContinuationAsync(idle).ConfigureAwait(false);
                idleContinuation = continued.Run;
                continue;
            }

            if (waitForWake)
            {
                // waitForWake is only set when worker is not null.
                await worker!.WaitForWakeAsync(worker.Cancellation.Token)
                    .ConfigureAwait(false);
                continue;
            }

            SessionRunResult outcome;
            try
            {
                // Reaching this point means the guarded block began a run, so acquiredRuntime,
                // claims and work were all set.
                outcome = await RunQueuedPromptAsync(
                    sessionId,
                    control,
                    acquiredRuntime!,
                    claims,
                    work!.Token,
                    worker).ConfigureAwait(false);
                // The settlement is recorded under the gate and keyed by the first claim's RunId.
                await control.Gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    RecordSettledRun(
                        control,
                        claims[0].RunId,
                        outcome,
                        claims,
                        observedAt);
                }
                finally
                {
                    ReleasePromptControl(control);
                }

                if (worker is not null)
                {
                    // A worker keeps the result, and any outcome other than Completed ends its
                    // loop. Cleanup in the finally still runs.
                    worker.Result = outcome;
                    await CheckpointWorkerActiveTimeAsync(sessionId)
                        .ConfigureAwait(false);
                    if (outcome.Outcome != InputRunOutcome.Completed)
                    {
                        break;
                    }
                }

                // A completion diagnostic is reported and stops the pump. A clean run clears any
                // earlier store error and moves on to the next item.
                if (outcome.CompletionDiagnostic is { } diagnostic)
                {
                    ReportStoreError(sessionId, diagnostic);
                    control.Pump = null;
                    break;
                }

                ClearStoreError(sessionId);
                continue;
            }
            catch (Exception failure)
            {
                await FailPromptPumpAsync(sessionId, failure).ConfigureAwait(false);
                control.Pump = null;
                if (worker is not null) throw;
                break;
            }
            finally
            {
                // Cleanup runs on every exit from a run, including break and rethrow. It takes the
                // gate again, clears the running state, disposes work and the lease, and raises a
                // change for the session.
                await control.Gate.WaitAsync().ConfigureAwait(false);
                control.Running = false;
                lock (roster.Gate) control.RunStarted = null;
                control.Cancellation = null;
                work.Dispose();
                lease?.Dispose();
                ReleasePromptControl(control);
                Raise(session: sessionId);
            }
        }
    }
}
