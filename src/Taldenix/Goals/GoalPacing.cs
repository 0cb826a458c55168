using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Goals;

/// <summary>
/// The per-owner tick and stretch schedules. Every change bumps a generation; a firing or
/// delivery rereads the schedule under the mutex and only acts on a matching generation
/// (retained constraint: serialized schedule change). Silence and busyness come from the
/// host's <see cref="ConversationActivity"/>.
/// </summary>
/// <param name="clock">The pacing timebase; <c>FakeTimeProvider</c> in every test.</param>
/// <param name="onDue">Replaced by the runner with its goal-turn delivery path.</param>
/// <param name="featureId">This feature's id, for recognizing its own goal turns.</param>
internal sealed class GoalPacing(TimeProvider clock, Func<Task> onDue, string featureId) : IAsyncDisposable
{
    private readonly TimeProvider time = clock;
    private readonly GoalClock clock = new(clock, onDue);
    private readonly string featureId = featureId;

    /// <summary>Serializes every schedule change and decision (retained constraint).</summary>
    private readonly Lock gate = new();
    private readonly Dictionary<Guid, Schedule> owners = [];
    private long generation;
    private bool stopped;

    /// <summary>Whether <see cref="DisposeAsync"/> has run (tests assert shutdown cleared timing).</summary>
    internal bool Stopped
    {
        get
        {
            lock (gate)
            {
                return stopped;
            }
        }
    }

    /// <summary>
    /// Anchors a newly effective tick schedule and reports its generation, which the next tick
    /// turn declares so a stale turn can discard itself (retained constraint).
    /// </summary>
    internal long Anchor(Guid owner, int? tickMinutes)
    {
        lock (gate)
        {
            if (stopped)
            {
                return 0;
            }
            // The shared counter goes up on every change, so a firing or turn carrying an older
            // generation no longer matches any schedule. While stopped the result is 0, and no
            // schedule is stored.
            long generation = ++this.generation;
            // NextTick starts one interval after the anchor when an interval is given; otherwise this
            // schedule only fires once a check-in stretch sets NextCheckIn.
            owners[owner] = new Schedule(generation, tickMinutes, time.GetUtcNow());
            Reschedule();
            return generation;
        }
    }

    /// <summary>Replaces the tick interval after a set/replace/resume, anchoring a fresh schedule.</summary>
    internal long Retick(Guid owner, int? tickMinutes) => Anchor(owner, tickMinutes);

    /// <summary>Drops a cleared owner's schedule so no tick fires after the clear record.</summary>
    internal void Forget(Guid owner)
    {
        lock (gate)
        {
            if (stopped)
            {
                return;
            }
            owners.Remove(owner);
            ++generation;
            Reschedule();
        }
    }

    /// <summary>Takes every certainly-due owner and advances its schedule for the next stretch.</summary>
    internal IReadOnlyList<DueOwner> TakeDue()
    {
        lock (gate)
        {
            if (stopped)
            {
                return [];
            }
            DateTimeOffset now = time.GetUtcNow();
            List<DueOwner> due = [];
            foreach ((Guid id, Schedule state) in owners)
            {
                bool tick = state.NextTick is not null && state.NextTick.Value <= now;
                bool checkIn = state.NextCheckIn is not null && state.NextCheckIn.Value <= now;
                if (!tick && !checkIn)
                {
                    continue;
                }
                // A tick takes precedence as the reported occurrence when both are due.
                DateTimeOffset occurrence = tick ? state.NextTick!.Value : state.NextCheckIn ?? now;
                if (tick)
                {
                    // Coalesce every missed anchored tick into one delivery and schedule the
                    // next anchored tick after now (retained constraints).
                    long interval = TimeSpan.FromMinutes(state.TickMinutes!.Value).Ticks;
                    // Integer division counts the whole intervals since the anchor, and the extra
                    // one lands strictly after now. With a 10-minute tick anchored at 12:00 and
                    // now at 12:35, steps is 4 and the next tick is 12:40, so the missed 12:10,
                    // 12:20 and 12:30 ticks become this one delivery.
                    long steps = (now - state.Anchor).Ticks / interval + 1;
                    state.NextTick = state.Anchor.AddTicks(steps * interval);
                }
                if (checkIn)
                {
                    // Raise the flag at once; the next occurrence waits for the following
                    // five-minute quantum after now (spec section 13).
                    state.CheckInDue = true;
                    long interval = GoalTick.CheckInInterval.Ticks;
                    // The same quantum rule applies, measured from the occurrence itself, so the
                    // phase stays tied to the stretch start. With the interval 5 minutes, an
                    // occurrence at 12:05 and now at 12:17, steps is 3 and the next occurrence is
                    // 12:20.
                    long steps = (now - state.NextCheckIn!.Value).Ticks / interval + 1;
                    state.NextCheckIn = state.NextCheckIn.Value.AddTicks(steps * interval);
                }
                due.Add(new DueOwner(id, state.Generation, occurrence, tick, checkIn));
            }
            // Due entries have moved forward, so the single timer must be re-aimed at the new
            // earliest instant.
            Reschedule();
            return due;
        }
    }

    /// <summary>
    /// Applies one delivery-time activity reading: a quiet reading with nothing awaited arms
    /// tendency, any other reading disarms it, and a quiet reading with work awaited opens a
    /// check-in stretch. Returns whether the owner was quiet with nothing awaited.
    /// </summary>
    internal bool ApplyTick(Guid owner, long generation, ConversationActivity? activity)
    {
        lock (gate)
        {
            // A reading for a replaced or forgotten schedule is dropped and changes nothing.
            if (stopped || !owners.TryGetValue(owner, out Schedule? state) || state.Generation != generation)
            {
                return false;
            }
            // A null Awaiting list does not count as empty, so it is never read as quiet.
            bool quiet = activity is not null && !activity.OwnerBusy && activity.Awaiting?.Count is 0;
            state.Armed = quiet ? activity!.ObservedAt : null;
            if (activity is not null && !activity.OwnerBusy && activity.Awaiting?.Count > 0)
            {
                // Honest acknowledgment (retained): a quiet reading that proves work stays open
                // unambiguously marks a stretch, so restored state needs no guessing.
                state.OpenStretch(activity.ObservedAt);
            }
            Reschedule();
            return quiet;
        }
    }

    /// <summary>
    /// The single pacing decision for one settled run.
    /// <list type="bullet">
    /// <item>If any run took input addressed to this feature, the outstanding decision clears;
    /// an outstanding goal turn also clears tendency and the check-in stretch (retained
    /// constraint).</item>
    /// <item>A missing or inactive goal drops the owner's schedule and sends nothing.</item>
    /// <item>Automatic pacing sends a goal turn at once while nothing awaits; with work awaited
    /// it sends a due check-in or opens the five-minute check-in stretch.</item>
    /// <item>Explicit cadence sends a due check-in while work awaits; otherwise it is
    /// tendency-gated: an unarmed owner, or one disarmed by awaited work or a later settled run,
    /// gets a goal turn only in a headless conversation, and an undisturbed armed owner gets a
    /// goal turn.</item>
    /// </list>
    /// </summary>
    /// <param name="owner">The owner whose schedule settled.</param>
    /// <param name="goal">The owner's current goal, or <c>null</c> once cleared.</param>
    /// <param name="idle">What the settled traffic disclosed, including the enriched run records.</param>
    internal PacingResult DecideAndApply(Guid owner, GoalRecord? goal, ConversationIdle idle)
    {
        lock (gate)
        {
            if (stopped)
            {
                return new PacingResult(PacingDecision.Nothing, null);
            }
            owners.TryGetValue(owner, out Schedule? state);
            // This clearing happens only when some run actually took this feature's input. A
            // declaration not yet taken stays outstanding.
            if (state is not null && idle.Runs.Any(run => GoalTurns.TookInput(run, featureId)))
            {
                if (state.Outstanding is PacingDecision.CheckIn)
                {
                    state.CheckInDue = false;
                }
                else if (state.Outstanding is PacingDecision.GoalTurn)
                {
                    // A taken goal turn resets tendency and ends the stretch, so the next awaited
                    // work opens a fresh five-minute stretch.
                    state.Armed = state.StretchStart = state.NextCheckIn = null;
                    state.CheckInDue = false;
                }
                state.Outstanding = PacingDecision.Nothing;
            }
            if (goal is null || goal.State != GoalState.Working)
            {
                // Dropping the schedule and bumping the generation together make any in-flight
                // tick for this owner stale.
                owners.Remove(owner);
                ++generation;
                Reschedule();
                return new PacingResult(PacingDecision.Nothing, null);
            }
            // A settled run for an owner with no schedule yet creates one with the goal's tick
            // interval.
            state ??= owners[owner] = new Schedule(++generation, goal.TickMinutes, time.GetUtcNow());
            bool busy = idle.Awaiting.Count > 0;
            if (!busy)
            {
                // Nothing awaited: a pending check-in no longer applies.
                state.CheckInDue = false;
            }
            PacingDecision decision;
            if (state.TickMinutes is not null)
            {
                // Explicit cadence: without tendency, only a headless conversation (a worker, which
                // no window watches) gets a goal turn.
                PacingDecision untended = idle.Kind == ConversationKind.Worker
                    ? PacingDecision.GoalTurn
                    : PacingDecision.Nothing;
                if (state.CheckInDue && busy)
                {
                    decision = PacingDecision.CheckIn;
                }
                else if (state.Armed is null)
                {
                    decision = untended;
                }
                else if (busy ||
                         idle.Runs.Any(run => run.Ended > state.Armed.Value))
                {
                    // A disarm on awaited work or on any later settled run; awaited work also
                    // starts the five-minute check-in stretch (spec section 13).
                    state.Armed = null;
                    if (busy)
                    {
                        state.OpenStretch(time.GetUtcNow());
                    }
                    decision = untended;
                }
                else
                {
                    decision = PacingDecision.GoalTurn;
                }
            }
            else if (!busy)
            {
                // Automatic pacing: a settled run sends immediately while nothing awaits.
                decision = PacingDecision.GoalTurn;
            }
            else if (state.CheckInDue)
            {
                decision = PacingDecision.CheckIn;
            }
            else
            {
                // Work awaited: open the five-minute check-in stretch (retained constraint).
                state.OpenStretch(time.GetUtcNow());
                decision = PacingDecision.Nothing;
            }
            // Only a real send is recorded, so a Nothing decision never overwrites an outstanding
            // declaration.
            if (decision is PacingDecision.GoalTurn or PacingDecision.CheckIn)
            {
                state.Outstanding = decision;
            }
            Reschedule();
            return new PacingResult(decision, state.StretchStart);
        }
    }

    private void Reschedule()
    {
        DateTimeOffset? earliest = null;
        foreach (Schedule state in owners.Values)
        {
            // One timer serves every owner. It is aimed at the earliest tick or check-in across
            // all schedules, and a null time cancels it.
            if (state.NextTick is { } tick && (earliest is null || tick < earliest))
            {
                earliest = tick;
            }
            if (state.NextCheckIn is { } checkIn && (earliest is null || checkIn < earliest))
            {
                earliest = checkIn;
            }
        }
        clock.Schedule(earliest);
    }

    public async ValueTask DisposeAsync()
    {
        // The flag is set and the timer cancelled under the gate, so no method holding the gate
        // can schedule again afterwards. Disposing the clock is awaited outside the lock.
        lock (gate)
        {
            stopped = true;
            clock.Schedule(null);
        }
        await clock.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>One owner's schedules and coalesced pacing state.</summary>
    private sealed class Schedule(long generation, int? tickMinutes, DateTimeOffset anchor)
    {
        internal long Generation { get; } = generation;
        internal int? TickMinutes { get; } = tickMinutes;
        internal DateTimeOffset Anchor { get; } = anchor;
        internal DateTimeOffset? NextTick { get; set; } =
            tickMinutes is { } minutes ? anchor.AddMinutes(minutes) : null;

        /// <summary>
        /// The tendency window: armed at a quiet delivery-time reading, disarmed by awaited work
        /// or a later settled run, or cleared once this feature's goal turn is taken. Only
        /// explicit cadences consult it.
        /// </summary>
        internal DateTimeOffset? Armed { get; set; }

        /// <summary>The instant of the current check-in stretch's first observed work, if open.</summary>
        internal DateTimeOffset? StretchStart { get; set; }

        /// <summary>The next five-minute check-in occurrence anchored at the stretch start, if open.</summary>
        internal DateTimeOffset? NextCheckIn { get; set; }

        /// <summary>Raised once per stretch when its next check-in occurrence is certainly due.</summary>
        internal bool CheckInDue { get; set; }

        /// <summary>What the owner last declared, so the run that takes it can clear its pacing state.</summary>
        internal PacingDecision Outstanding { get; set; }

        /// <summary>Opens a check-in stretch at the first observed work; later work joins it.</summary>
        internal void OpenStretch(DateTimeOffset now)
        {
            // An open stretch keeps its first start, so repeated awaited readings do not push the
            // check-in later.
            if (StretchStart is not null)
            {
                return;
            }
            StretchStart = now;
            NextCheckIn = now + GoalTick.CheckInInterval;
        }
    }
}
