using System.Collections.Concurrent;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using System.IO;
using Microsoft.Extensions.Logging;

namespace Taldenix.Goals;

// One owner's goal record; every mutation is read-validate-mutate under the store's per-owner
// gate and one atomic write (`specs/goals.md`). The Goals feature wires this to the storage
// and continuation capabilities, the event log, and its tools; validation failure throws `GoalException`
// and a broken record is faulted, never recovered or repaired.
internal sealed class GoalCoordinator : IDisposable
{
    // After this many goal turns in a row that move nothing forward, the goal stalls rather
    // than spin. Judged from settled outcomes and tool evidence, not self-report.
    private const int StallLimit = 3;

    private readonly ISessionManager sessions;
    private readonly IBackgroundWorkers workers;
    private readonly IDataStore dataStore;
    private readonly IConversationContinuations continuations;
    private readonly GoalDrafts drafts;
    private readonly string featureId;
    private readonly ILogger logger;
    private readonly CancellationToken lifetime;
    private readonly GoalPacing pacing;
    private readonly TimeProvider time;
    private readonly GoalStore store = new();
    private readonly ConcurrentDictionary<Guid, bool> personRequests = new();
    private readonly ConcurrentDictionary<Guid, (int, int)> stalls = new();

    // The Session roster observation behind pause-on-stop: the last status this observer
    // knows per Session, kept under one lock.
    private readonly Lock statusGate = new();
    private readonly Dictionary<Guid, SessionStatus> statuses = new();

    public event Action<Guid>? Changed;

    internal GoalCoordinator(ISessionManager sessions, IBackgroundWorkers workers, IDataStore dataStore,
        IConversationContinuations continuations, GoalDrafts drafts, string featureId, ILogger logger,
        TimeProvider? clock = null, CancellationToken lifetime = default)
    {
        this.sessions = sessions;
        this.workers = workers;
        this.dataStore = dataStore;
        this.continuations = continuations;
        this.drafts = drafts;
        this.featureId = featureId;
        this.logger = logger;
        time = clock ?? TimeProvider.System;
        this.lifetime = lifetime;
        pacing = new GoalPacing(time, RunDueAsync, featureId);
    }

    public GoalDrafts Drafts => drafts;

    public async Task<GoalRecord?> GetAsync(Guid projectId, Guid ownerId, CancellationToken token)
    {
        var projectDirectory = await dataStore.GetProjectDirectoryAsync(projectId, token).ConfigureAwait(false);
        return await ReadAsync(projectDirectory, ownerId, token).ConfigureAwait(false);
    }

    public void SetPersonRequest(Guid ownerId, bool requested) => personRequests[ownerId] = requested;

    public bool HasPersonRequest(Guid ownerId) => personRequests.TryGetValue(ownerId, out var requested) && requested;

    // Set this owner's goal (a start or a replacement, `specs/goals.md` commands); the prior
    // goal and its accounting end exactly. A parent sets only owners with no unfinished goal,
    // refused inside the same gate as the write; the first turn is armed afterwards, and a
    // person-requested one is released first.
    public async Task<GoalRecord> SetAsync(Guid projectId, ConversationOwner owner, GoalOwnerKind kind,
        Guid? parentSessionId, string objective, IReadOnlyList<string> conditions, GoalSetter setBy,
        int? tickMinutes, bool personRelease, CancellationToken token)
    {
        var (goalObjective, goalConditions) = Checked(objective, conditions);
        var record = new GoalRecord(owner.Id, kind, projectId, parentSessionId, goalObjective,
            goalConditions, GoalState.Working, null, null, time.GetUtcNow(), setBy, 0, 0.0, null, tickMinutes);

        // Set by the write's commit callback, once the record is stored.
        long generation = 0;
        // The stall counters are dropped inside the gate before the write, so a turn accounted
        // against the old goal cannot carry its no-progress count into the new one.
        await ChangeAsync(projectId, owner.Id, current =>
        {
            if (setBy == GoalSetter.Parent && current is not null && current.Unfinished)
            {
                throw new GoalException("The worker already has an unfinished goal.");
            }
            // Progress evidence starts over for a fresh goal; pacing state for this owner reads
            // the new record from now on.
            stalls.TryRemove(owner.Id, out _);
            // The generation is assigned only when the store commits; if the parent check throws
            // or the write fails, generation stays 0 and the arming that follows uses that value.
            return ValueTask.FromResult(Write(record, true, () => generation = pacing.Anchor(owner.Id, tickMinutes)));
        }, token).ConfigureAwait(false);
        // The draft is discarded only after the commit, so a refused set keeps the person's
        // unsaved draft.
        drafts.Discard(owner.Id);
        Changed?.Invoke(owner.Id);
        // Arming runs outside the store gate because it reads conversation activity and may
        // request a continuation; holding the per-owner gate across those awaits would serialize
        // unrelated work behind them.
        await ArmNowAsync(owner, generation, personRelease, token).ConfigureAwait(false);
        return record;
    }

    // Change this owner's tick cadence (`specs/goals.md` commands). Applies to the current goal;
    // setting or clearing the cadence restarts the next-arming rule from now; clearing it on a
    // working goal requests a turn at once.
    public async Task<GoalRecord> SetTickAsync(Guid projectId, ConversationOwner owner, int? tickMinutes,
        CancellationToken token)
    {
        var saved = await ChangeAsync(projectId, owner.Id, current =>
        {
            if (current is null || !current.Unfinished)
            {
                throw new GoalException("No goal is set.");
            }
            var next = current with { TickMinutes = tickMinutes };
            // Retick the pacing anchor in the same gate body, so the next-arming rule restarts
            // together with the stored cadence.
            return ValueTask.FromResult(Write(next, true, next, () => pacing.Retick(owner.Id, tickMinutes)));
        }, token).ConfigureAwait(false);
        Changed?.Invoke(owner.Id);
        // With a cadence set, pacing decides when the next turn comes; only clearing the cadence
        // on a working goal asks for a turn immediately, since nothing else would wake it.
        if (tickMinutes is null && saved.State == GoalState.Working)
        {
            await RequestAsync(owner, ContinuationStopPolicy.Preserve, token).ConfigureAwait(false);
        }
        return saved;
    }

    private async Task ArmNowAsync(ConversationOwner owner, long generation, bool personRelease,
        CancellationToken token)
    {
        if (personRelease)
        {
            // A person-requested set or resume first clears any paced continuation, so the goal
            // turn is not held behind a paced wait.
            await RequestAsync(owner, ContinuationStopPolicy.Release, token).ConfigureAwait(false);
        }
        if (pacing.Stopped)
        {
            return;
        }
        // Pacing may be stopped before or during this await; both checks are needed because the
        // read can outlast shutdown.
        var activity = await continuations.ReadActivityAsync(owner, token).ConfigureAwait(false);
        if (pacing.Stopped)
        {
            // Shutdown (or a fault) ended pacing while the idle read was in flight: arm nothing,
            // so no timer can start and no continuation is requested on the way out of the host.
            return;
        }
        // ApplyTick compares the generation returned by Anchor; a generation from an older anchor
        // (or 0 from an uncommitted write) yields no turn.
        if (pacing.ApplyTick(owner.Id, generation, activity))
        {
            await RequestAsync(owner, ContinuationStopPolicy.Preserve, token).ConfigureAwait(false);
        }
    }

    private async Task RunDueAsync()
    {
        try
        {
            // TakeDue hands over the due entries; each await below can span shutdown, so pacing is
            // rechecked after every await that follows.
            foreach (var due in pacing.TakeDue())
            {
                if (pacing.Stopped)
                {
                    return;
                }
                var owner = new ConversationOwner(due.Owner);
                // A due entry can be both a tick and a check-in; the tick turn is requested first,
                // then the check-in separately.
                if (due.Tick)
                {
                    var activity = await continuations.ReadActivityAsync(owner, lifetime).ConfigureAwait(false);
                    // Shutdown ended pacing during the read: the timer's wake is not a goal turn.
                    if (pacing.Stopped)
                    {
                        return;
                    }
                    if (pacing.ApplyTick(due.Owner, due.Generation, activity))
                    {
                        await RequestAsync(owner, ContinuationStopPolicy.Preserve, lifetime).ConfigureAwait(false);
                        if (pacing.Stopped)
                        {
                            return;
                        }
                    }
                }
                if (due.CheckIn)
                {
                    await RequestAsync(owner, ContinuationStopPolicy.Preserve, lifetime).ConfigureAwait(false);
                    if (pacing.Stopped)
                    {
                        return;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Shutting down.
        }
        catch (Exception error)
        {
            // A faulted record or a faulted store must not kill the feature's timer loop; the
            // event log carries this line.
            GoalLog.Failure(logger, "The goal timer failed.", error);
        }
    }

    // Every arming choice goes through RequestAsync (`specs/goals.md` check-in rules): a refused
    // request is logged and changes nothing else; the caller's mutation already committed.
    public async Task<ContinuationRequestOutcome> RequestAsync(ConversationOwner owner, ContinuationStopPolicy stopPolicy, CancellationToken token)
    {
        // The outcome is returned to callers as well as logged; only ChangeMemberAsync turns a
        // refusal into a failure.
        var outcome = await continuations.RequestAsync(owner, stopPolicy, token).ConfigureAwait(false);
        if (outcome != ContinuationRequestOutcome.Accepted)
        {
            GoalLog.Refused(logger, owner.Id, outcome);
        }
        return outcome;
    }

    // Pause only a working goal (no-op otherwise); this pause carries no Project Session stamp,
    // so only the person resumes it.
    public async Task<GoalControl> PauseAsync(Guid projectId, ConversationOwner owner, CancellationToken token)
    {
        // The goal itself is read inside the store gate, so two concurrent pauses cannot both see
        // Working and both write.
        var outcome = await ChangeAsync<GoalControl>(projectId, owner.Id, async current =>
        {
            if (current is null || current.State != GoalState.Working)
            {
                return Write<GoalControl>(null, false, new GoalControl(current, false));
            }
            // The continuation is cleared before the paused record is written, while the gate is
            // still held, so no goal turn is queued for a goal that is about to read Paused.
            await RequestAsync(owner, ContinuationStopPolicy.Preserve, token).ConfigureAwait(false);
            // Clearing PausedByProjectSessionId means no Project Session's resume check can match
            // this pause.
            var goal = current with { State = GoalState.Paused, Reason = null, PausedByProjectSessionId = null };
            return Write(goal, true, new GoalControl(current, true),
                () => pacing.Forget(owner.Id));
        }, token).ConfigureAwait(false);
        if (outcome.Changed)
        {
            Changed?.Invoke(owner.Id);
        }
        return outcome;
    }

    // Pause or resume an ordinary Session's goal on behalf of a Project Session: resume is gated
    // to goals this exact Project Session paused, and the pacing change commits within the same
    // gate as the record (specs/goals.md).
    internal Task<GoalRecord> PauseMemberAsync(ConversationCommandSource source, Guid sessionId, CancellationToken token) =>
        ChangeMemberAsync(source, sessionId, resume: false, token);

    internal Task<GoalRecord> ResumeMemberAsync(ConversationCommandSource source, Guid sessionId, CancellationToken token) =>
        ChangeMemberAsync(source, sessionId, resume: true, token);

    private async Task<GoalRecord> ChangeMemberAsync(ConversationCommandSource source, Guid sessionId, bool resume,
        CancellationToken token)
    {
        // This first read only supplies the project id for locating the store directory; it is
        // repeated inside the gate.
        var member = await sessions.ReadProjectSessionAsync(source, sessionId, token).ConfigureAwait(false);
        long generation = 0;
        // The checks and the latch request below run under the per-owner gate, so a concurrent
        // person pause or resume cannot slip between the checks and the write.
        var saved = await ChangeAsync<GoalRecord>(member.ProjectId, sessionId, async current =>
        {
            // Read again inside the gate, so the checks below see the Session as it stands now.
            member = await sessions.ReadProjectSessionAsync(source, sessionId, token).ConfigureAwait(false);
            var goal = current ?? throw new GoalException("This Session has no goal.");
            if (goal.OwnerKind != GoalOwnerKind.Session || goal.OwnerId != member.Id
                || goal.ProjectId != member.ProjectId)
            {
                throw new GoalException("The target is not an ordinary Session goal of this project.");
            }
            if (member.Status == SessionStatus.Stopped)
            {
                throw new GoalException("The Session is stopped. Goal resume does not release a Session stop.");
            }
            if (resume)
            {
                if (goal.State != GoalState.Paused)
                {
                    throw new GoalException($"The goal is {GoalText.Label(goal.State)}; the person must resume it.");
                }
                // Only the Project Session that paused the goal may resume it; a pause by the
                // person or another Project Session carries a different stamp or null and is
                // refused.
                if (goal.PausedByProjectSessionId != source.Owner.Id)
                {
                    throw new GoalException("This goal was not paused by this Project Session; the person must resume it.");
                }
            }
            else if (goal.State != GoalState.Working)
            {
                throw new GoalException($"The goal is {GoalText.Label(goal.State)}, not Pursuing.");
            }
            // The latch request is made before the write; any outcome other than Accepted throws,
            // so nothing is written and the pacing callback never runs.
            var outcome = await RequestAsync(new ConversationOwner(sessionId),
                ContinuationStopPolicy.RequireNotStopped, token).ConfigureAwait(false);
            if (outcome == ContinuationRequestOutcome.OwnerStopped)
            {
                throw new GoalException("The Session is stopped. Goal resume does not release a Session stop.");
            }
            if (outcome != ContinuationRequestOutcome.Accepted)
            {
                throw new GoalException($"The goal control was not applied: {outcome}.");
            }
            var next = resume ? Resumed(goal) : goal with { State = GoalState.Paused, Reason = null,
                PausedByProjectSessionId = source.Owner.Id };
            return Write(next, true, next, () =>
            {
                if (resume)
                {
                    generation = pacing.Anchor(sessionId, next.TickMinutes);
                }
                else
                {
                    pacing.Forget(sessionId);
                }
            });
        }, token).ConfigureAwait(false);
        // Only a resume arms a turn; a pause has already forgotten the owner's pacing inside the
        // gate.
        if (resume)
        {
            await ArmNowAsync(new ConversationOwner(sessionId), generation, false, token).ConfigureAwait(false);
        }
        Changed?.Invoke(sessionId);
        return saved;
    }

    // Resume a paused, needs-you or stalled goal to working, which also clears the stall
    // judgment's evidence.
    public async Task<GoalControl> ResumeAsync(Guid projectId, ConversationOwner owner, CancellationToken token)
    {
        long generation = 0;
        var outcome = await ChangeAsync(projectId, owner.Id, current =>
        {
            // Review, Met and Working are not resumable here, and a missing goal is reported back
            // unchanged rather than thrown.
            if (current is not { State: GoalState.Paused or GoalState.NeedsYou or GoalState.Stalled })
            {
                return ValueTask.FromResult(Write<GoalControl>(null, false, new GoalControl(current, false)));
            }
            return ValueTask.FromResult(Write(Resumed(current), true, new GoalControl(current, true),
                () => generation = pacing.Anchor(owner.Id, current.TickMinutes)));
        }, token).ConfigureAwait(false);
        if (!outcome.Changed)
        {
            return outcome;
        }
        Changed?.Invoke(owner.Id);
        // A resume is a pace-changing command: the first turn is due now.
        await ArmNowAsync(owner, generation, true, token).ConfigureAwait(false);
        return outcome;
    }

    // The agent's own exit from needs_you: the goal returns to working. Any other state is
    // refused.
    public Task ResumeNeedsYouAsync(Guid projectId, ConversationOwner owner, CancellationToken token) =>
        ToolChangeAsync(projectId, owner.Id, goal => goal.State == GoalState.NeedsYou
            ? Resumed(goal)
            : throw new GoalException("The goal's state is " + GoalText.Label(goal.State)
                + ", not Needs you. Resume applies only while the goal needs the person."), token);

    // Clear this owner's goal (no-op without one) and forget its pacing and stall evidence.
    public async Task<GoalControl> ClearAsync(Guid projectId, ConversationOwner owner, CancellationToken token)
    {
        var outcome = await ChangeAsync<GoalControl>(projectId, owner.Id, async current =>
        {
            if (current is null)
            {
                return Write<GoalControl>(null, false, new GoalControl(null, false));
            }
            // The continuation is cleared before the record is removed, so no goal turn fires
            // after the goal is gone.
            await RequestAsync(owner, ContinuationStopPolicy.Preserve, token).ConfigureAwait(false);
            // Stall counters live outside the record; without this line a later goal for the same
            // owner would inherit them.
            stalls.TryRemove(owner.Id, out _);
            return Write<GoalControl>(null, true, new GoalControl(current, true),
                () => pacing.Forget(owner.Id));
        }, token).ConfigureAwait(false);
        if (!outcome.Changed)
        {
            return outcome;
        }
        drafts.Discard(owner.Id);
        Changed?.Invoke(owner.Id);
        return outcome;
    }

    // Replace the goal's objective and completion conditions while keeping its identity,
    // state, accounting and cadence (specs: /goal edit); a goal in any state accepts it.
    public async Task<GoalRecord> EditAsync(Guid projectId, ConversationOwner owner, string objective,
        IReadOnlyList<string> conditions, CancellationToken token)
    {
        var (text, lines) = Checked(objective, conditions);
        // Edit works in any state, including Met and Review; a state or pacing change is left to
        // the other commands.
        var saved = await ChangeAsync(projectId, owner.Id, current =>
        {
            var goal = current ?? throw new GoalException("No goal is set.");
            var next = goal with { Objective = text, CompletionConditions = lines };
            return ValueTask.FromResult(Write(next, true, next));
        }, token).ConfigureAwait(false);
        Changed?.Invoke(owner.Id);
        return saved;
    }

    // The agent's goal_update tool: changes the objective and/or completion conditions and
    // records why (specs/goals.md update command); a finished goal is refused.
    public Task UpdateAsync(Guid projectId, ConversationOwner owner, string? objective,
        IReadOnlyList<string>? conditions, string change, CancellationToken token)
    {
        // Null means leave unchanged; a list of blank lines is not null and so replaces the
        // conditions with an empty list.
        if (objective is null && conditions is null)
        {
            throw new GoalException("Name the objective or the completion conditions to change.");
        }
        var text = objective?.Trim();
        if (text is not null && text.Length == 0)
        {
            throw new GoalException("The objective is empty.");
        }
        // The limits are checked before the record is touched.
        var lines = conditions is null ? null : conditions.Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        GoalJson.CheckLimits(text, lines);
        return ToolChangeAsync(projectId, owner.Id, goal =>
        {
            if (!goal.Unfinished)
            {
                throw new GoalException("The goal is met; the person sets a new one with /goal.");
            }
            return goal with
            {
                Objective = text ?? goal.Objective,
                CompletionConditions = lines ?? goal.CompletionConditions,
                LastChange = new GoalChange(time.GetUtcNow(), change.Trim()),
            };
        }, token);
    }

    public Task CompleteAsync(Guid projectId, ConversationOwner owner, IReadOnlyList<string> evidence,
        CancellationToken token) => ToolChangeAsync(projectId, owner.Id, goal =>
        {
            if (goal.State != GoalState.Working)
            {
                throw new GoalException("The goal is not being pursued.");
            }
            var conditions = goal.CompletionConditions.Count;
            // One evidence line per condition, in order.
            if (conditions == 0)
            {
                throw new GoalException("Record completion conditions with update before completing the goal.");
            }
            // The evidence count must match exactly; with 3 conditions, 2 or 4 lines are refused,
            // as is any blank line.
            if (evidence.Count != conditions || evidence.Any(string.IsNullOrWhiteSpace))
            {
                throw new GoalException($"Give one evidence line for each of the {conditions} completion conditions, in order.");
            }
            // A worker's completion waits for the parent's review; a Session or other owner goes
            // straight to Met.
            return goal with
            {
                State = goal.OwnerKind == GoalOwnerKind.Worker ? GoalState.Review : GoalState.Met,
                Evidence = evidence.Select(line => line.Trim()).ToList(),
                PausedByProjectSessionId = null,
                Reason = null,
            };
        }, token);

    public Task NeedsYouAsync(Guid projectId, ConversationOwner owner, string reason, CancellationToken token) =>
        ToolChangeAsync(projectId, owner.Id, goal =>
        {
            if (goal.State != GoalState.Working)
            {
                throw new GoalException("The goal is not being pursued.");
            }
            return goal with { State = GoalState.NeedsYou, Reason = reason.Trim(), PausedByProjectSessionId = null };
        }, token);

    // The parent's accept action on a worker goal: a goal awaiting review, or an unfinished one
    // once the worker has finished, becomes met; anything else is refused.
    public async Task AcceptAsync(Guid projectId, Guid workerId, string workerName, bool workerFinished,
        CancellationToken token)
    {
        await ChangeAsync(projectId, workerId, current =>
        {
            // An unfinished worker goal can also be accepted once the worker has finished, so a
            // parent is not stuck when the worker ends without calling complete.
            if (current is not null && current.OwnerKind == GoalOwnerKind.Worker
                && (current.State == GoalState.Review || (current.Unfinished && workerFinished)))
            {
                return ValueTask.FromResult(Write(
                    current with { State = GoalState.Met, Reason = null, PausedByProjectSessionId = null }, true, true,
                    () => pacing.Forget(workerId)));
            }
            throw new GoalException($"Worker {workerName}'s goal is not waiting for review.");
        }, token).ConfigureAwait(false);
        Changed?.Invoke(workerId);
    }

    // The work-continuation decision: account the settled runs, judge stalls, then let pacing
    // pick the reply.
    public async Task<ContinuationReply> DecideAsync(ConversationIdle idle, CancellationToken token)
    {
        // The record change and the pacing decision commit in one gate body.
        PacingResult result = default;

        ValueTask<GoalStoreChange<bool>> decide(GoalRecord? current)
        {
            GoalRecord? next = current;
            // Only unfinished goals are accounted; Met and missing records stay as they are and
            // are written only if something changed.
            if (next is { Unfinished: true })
            {
                foreach (var run in idle.Runs)
                {
                    next = Account(next, run, idle.Kind);
                }
            }
            // Record inequality is the write trigger, so idle runs that change nothing produce no
            // write and no Changed event.
            var changed = next != current;
            return ValueTask.FromResult(Write(next, changed, changed, () =>
            {
                // Anchoring runs only on the edge into Working, such as a person's answer resuming
                // a needs-you goal during accounting; re-anchoring on every idle would restart the
                // cadence each time.
                if (next is not null && next.State == GoalState.Working && (current is null || current.State != GoalState.Working))
                {
                    // A goal arriving at working anchors its pacing here.
                    pacing.Anchor(idle.Owner.Id, next.TickMinutes);
                }
                // The decision sees the accounted record, so a goal that just stalled or finished
                // is decided on its new state.
                result = pacing.DecideAndApply(idle.Owner.Id, next, idle);
            }));
        }
        var outcome = await ChangeAsync(idle.ProjectId, idle.Owner.Id, decide, token).ConfigureAwait(false);
        if (outcome)
        {
            Changed?.Invoke(idle.Owner.Id);
        }
        return result.Decision switch
        {
            PacingDecision.GoalTurn => ContinuationReply.Run(new PromptInput(GoalText.Turn(idle.Kind), [])),
            PacingDecision.CheckIn => ContinuationReply.Run(new PromptInput(
                GoalText.CheckIn(idle.Kind, idle.Awaiting, result.StretchStart!.Value, time.GetUtcNow()), [])),
            PacingDecision.Wait => ContinuationReply.Wait,
            _ => ContinuationReply.None,
        };
    }

    // Account one settled run: a goal turn adds to the turn count and working time and feeds
    // the stall judgment.
    private GoalRecord Account(GoalRecord goal, SettledRun run, ConversationKind kind)
    {
        // Only runs whose input came from this feature count as goal turns; other runs add neither
        // turns nor time.
        var goalTurn = GoalTurns.TookInput(run, featureId);
        if (goalTurn)
        {
            goal = goal with
            {
                GoalTurns = goal.GoalTurns + 1,
                WorkingSeconds = goal.WorkingSeconds + Math.Max(0, (run.Ended - run.Started).TotalSeconds),
            };
            // A goal turn that did not complete counts toward two judgments: turns without
            // progress (no tool calls, or stopped) and turns where every tool call failed.
            // Only consecutive turns count.
            if (run.Outcome is not (InputRunOutcome.Completed or InputRunOutcome.Completing))
            {
                var (stall, wasted) = stalls.GetValueOrDefault(goal.OwnerId);
                var noProgress = run.Activity.ToolCalls == 0 || run.Outcome == InputRunOutcome.Stopped;
                var failing = run.Activity.ToolCalls > 0 && run.Activity.FailedToolCalls == run.Activity.ToolCalls;
                // The two streaks are independent: a turn with 2 calls of which both failed resets
                // the no-progress count but adds to the failing one.
                stall = noProgress ? stall + 1 : 0;
                wasted = failing ? wasted + 1 : 0;
                stalls[goal.OwnerId] = (stall, wasted);
                // The no-progress streak is tested first; when both reach three at once, its
                // reason is the one recorded.
                if (goal.State == GoalState.Working && stall >= StallLimit)
                {
                    goal = goal with { State = GoalState.Stalled, Reason = "Three goal turns in a row made no progress.",
                        PausedByProjectSessionId = null };
                }
                else if (goal.State == GoalState.Working && wasted >= StallLimit)
                {
                    goal = goal with { State = GoalState.Stalled,
                        Reason = "Three goal turns in a row had every command fail.",
                        PausedByProjectSessionId = null };
                }
            }
            else
            {
                // A completed goal turn breaks both streaks.
                stalls.TryRemove(goal.OwnerId, out _);
            }
        }
        // A person's message, or their answer to a question, answers a needs-you goal, and the
        // goal resumes.
        var personAnswers = goal.State == GoalState.NeedsYou
            && run.Inputs.Any(input => input.Source is RunInputSource.Person or RunInputSource.HumanAnswer);
        return personAnswers ? Resumed(goal) : goal;
    }

    // Back to working; the stall evidence starts over.
    private GoalRecord Resumed(GoalRecord goal)
    {
        // This mutates the stall map even when the caller's write later fails, so a refused write
        // can still have reset the streak.
        stalls.TryRemove(goal.OwnerId, out _);
        return goal with { State = GoalState.Working, Reason = null, PausedByProjectSessionId = null };
    }

    private async Task<GoalRecord> ReadAsync(string directory, Guid ownerId, CancellationToken token)
    {
        try
        {
            return await GoalStore.ReadAsync(directory, ownerId, token).ConfigureAwait(false);
        }
        catch (InvalidDataException error)
        {
            GoalLog.Failure(logger, error.Message, error);
            throw;
        }
    }

    // The projected project directory and the store's gated change for one record; a
    // malformed record surfaces as InvalidDataException, logged and propagated like every
    // record-facing failure.
    private async Task<T> ChangeAsync<T>(Guid projectId, Guid ownerId,
        Func<GoalRecord?, ValueTask<GoalStoreChange<T>>> change, CancellationToken token)
    {
        var directory = await dataStore.GetProjectDirectoryAsync(projectId, token).ConfigureAwait(false);
        try
        {
            // The change delegate runs under the store's per-owner gate; its committed action runs
            // only after a successful write.
            return await store.ChangeAsync(directory, ownerId, change, token).ConfigureAwait(false);
        }
        catch (InvalidDataException error)
        {
            GoalLog.Failure(logger, error.Message, error);
            throw;
        }
    }

    // A goal-maintainer tool's read-validate-mutate step. A goal leaving working forgets its
    // pacing; one arriving there anchors it and arms its first turn.
    private async Task ToolChangeAsync(Guid projectId, Guid ownerId, Func<GoalRecord, GoalRecord> change, CancellationToken token)
    {
        long generation = 0;
        await ChangeAsync(projectId, ownerId, current =>
        {
            var goal = current ?? throw new GoalException("No goal is set.");
            var next = change(goal);
            // The write flag is always true here, so every tool call rewrites the record even if
            // the change returned it unchanged.
            return ValueTask.FromResult(Write(next, true, true, () =>
            {
                // Leaving Working forgets pacing; staying Working leaves the existing anchor alone
                // so the cadence is not reset.
                if (next.State != GoalState.Working)
                {
                    pacing.Forget(ownerId);
                }
                else if (goal.State != GoalState.Working)
                {
                    generation = pacing.Anchor(ownerId, next.TickMinutes);
                }
            }));
        }, token).ConfigureAwait(false);
        Changed?.Invoke(ownerId);
        // A generation of 0 means no anchor was taken, that is, the goal did not arrive at Working
        // in this call.
        if (generation != 0)
        {
            // The agent's own transition back to working: the first turn is due now.
            await ArmNowAsync(new ConversationOwner(ownerId), generation, false, token).ConfigureAwait(false);
        }
    }

    private static GoalStoreChange<T> Write<T>(GoalRecord? next, bool write, T result, Action? committed = null) =>
        new(write, next, result, committed);

    private static GoalStoreChange<bool> Write(GoalRecord? next, bool write, Action? committed = null) =>
        new(write, next, true, committed);

    private static (string, IReadOnlyList<string>) Checked(string objective, IReadOnlyList<string> conditions)
    {
        // Conditions are trimmed and blank lines dropped before the limits are checked, so the
        // limits apply to what is stored.
        var text = objective.Trim();
        if (text.Length == 0)
        {
            throw new GoalException("The objective is empty.");
        }
        IReadOnlyList<string> lines = [.. conditions.Select(line => line.Trim()).Where(line => line.Length > 0)];
        GoalJson.CheckLimits(text, lines);
        return (text, lines);
    }

    // Pause the goal of a Session that the roster shows moving to Stopped.
    public async ValueTask ObserveAsync(SessionChanged change, CancellationToken token)
    {
        var session = change.Session;
        // A Stop is the one transition this observer acts on, judged as a same-Session pair of
        // statuses this observer has recorded.
        bool stopped;
        using (statusGate.EnterScope())
        {
            // A deleted Session leaves the map, so a later event for the same id is treated as a
            // first sighting and cannot count as a stop.
            if (change.Kind == RosterChangeKind.Deleted)
            {
                statuses.Remove(session.Id);
                return;
            }
            // A first sighting of a Session that is already Stopped does not count as a stop; only
            // a recorded non-Stopped status followed by Stopped pauses.
            stopped = statuses.TryGetValue(session.Id, out var before)
                && before != SessionStatus.Stopped && session.Status == SessionStatus.Stopped;
            statuses[session.Id] = session.Status;
        }
        if (!stopped)
        {
            return;
        }
        try
        {
            // The pause runs outside statusGate, since it awaits store I/O; the status is already
            // recorded, so a repeated Stopped event does not pause twice.
            await PauseAsync(session.ProjectId, new ConversationOwner(session.Id), token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidDataException or KeyNotFoundException)
        {
            // A reaction that cannot read or write must not propagate; the event log carries
            // the line.
            GoalLog.Failure(logger, $"The goal of {session.Id} could not be paused after Stop.", error);
        }
    }

    // Startup reconciliation: the in-memory status map starts empty, so a Session stopped in
    // a prior host run must already read Stopped when its first change event arrives. One
    // roster read seeds the absent entries only - never overwriting an id this run already
    // recorded, so a later event stays the source of truth.
    public async Task SeedStatusesAsync(CancellationToken token)
    {
        var snapshots = await sessions.ListAllSessionsAsync(token).ConfigureAwait(false);
        using (statusGate.EnterScope())
        {
            foreach (var session in snapshots)
            {
                // TryAdd keeps any status a change event recorded while the roster list was being
                // read.
                statuses.TryAdd(session.Id, session.Status);
            }
        }
    }

    // Startup reconciliation: a goal still working resumes from its persisted record - its
    // pacing anchors, and a goal without a tick cadence is asked for a turn at once.
    public async Task ContinueWorkingGoalsAsync(CancellationToken token)
    {
        var projects = await sessions.ListProjectsAsync(false, token).ConfigureAwait(false);
        foreach (var project in projects)
        {
            var directory = await dataStore.GetProjectDirectoryAsync(project.Id, token).ConfigureAwait(false);
            foreach (var owner in GoalStore.Owners(directory))
            {
                GoalRecord? goal;
                try
                {
                    // A no-write change is used to take the per-owner gate, so anchoring commits
                    // in the same gate body as the read of the record.
                    goal = await ChangeAsync(project.Id, owner, current =>
                        ValueTask.FromResult(Write(current, false, current, () =>
                        {
                            if (current?.State == GoalState.Working)
                            {
                                pacing.Anchor(owner, current.TickMinutes);
                            }
                        })), token).ConfigureAwait(false);
                }
                catch (InvalidDataException)
                {
                    continue;
                }
                if (goal is not { State: GoalState.Working })
                {
                    continue;
                }
                // A goal with a tick cadence is left to its pacing.
                if (goal.TickMinutes is not null)
                {
                    continue;
                }
                await RequestAsync(new ConversationOwner(owner), ContinuationStopPolicy.Preserve, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Stopping pacing is what the Stopped checks throughout this class observe; the store is
    /// released separately by Dispose.
    /// </summary>
    public ValueTask StopAsync() => pacing.DisposeAsync();

    public void Dispose() => store.Dispose();

    // The worker goals of one parent Session that want its attention: those that need the
    // person, await review, or whose worker has reported an outcome.
    public async Task<IReadOnlyList<ReviewItem>> ReviewAsync(Guid projectId, Guid sessionId, CancellationToken token)
    {
        var directory = await dataStore.GetProjectDirectoryAsync(projectId, token).ConfigureAwait(false);
        var items = new List<ReviewItem>();
        foreach (var owner in GoalStore.Owners(directory))
        {
            GoalRecord? goal;
            try
            {
                goal = await ReadAsync(directory, owner, token).ConfigureAwait(false);
            }
            catch (InvalidDataException)
            {
                continue;
            }
            // Paused and Met worker goals are skipped; a goal of another parent is skipped by its
            // ParentSessionId.
            if (goal is not { OwnerKind: GoalOwnerKind.Worker } || goal.ParentSessionId != sessionId
                || goal.State is GoalState.Paused or GoalState.Met)
            {
                continue;
            }
            var snapshot = await workers.GetAsync(owner, token).ConfigureAwait(false);
            // A goal whose worker has no snapshot is left out even if it awaits review.
            if (snapshot is null)
            {
                continue;
            }
            var received = snapshot.Outcome is not null;
            // A reported outcome lists the goal whatever its state, Working included.
            if (received || goal.State is GoalState.NeedsYou or GoalState.Review)
            {
                items.Add(new ReviewItem(goal, snapshot.Name, received));
            }
        }
        return items;
    }
}
