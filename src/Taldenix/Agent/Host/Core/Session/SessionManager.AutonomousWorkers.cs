/*
 * Admits at most one background worker per call and lists the work a session or project is still
 * waiting on. TryStartAutonomousWorkerAsync holds the workflow gate while it scans pending and
 * idle workers from the store. It filters them by plugin family, existing slot, lifecycle state,
 * prompt owner and connection capacity. It then either moves a fresh worker to Activating or
 * claims queued prompts for an idle one, registers a slot and starts the run. The worker
 * notification is invoked only after the gate is released. AwaitedWorkAsync reads roster
 * membership under the roster gate, and for projects it does store reads outside that gate.
 */
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;
using Lock = System.Threading.Lock;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager
    : ICoreSessions, IToolReturnSource, Taldenix.Agent.Sdk.ISessionManager
{
    /// <summary>
    /// Returns true only when a candidate was admitted, given a slot and started; every skip path
    /// ends the scan or moves to the next candidate.
    /// </summary>
    private async Task<bool> TryStartAutonomousWorkerAsync()
    {
        ScheduledWorker? admitted = null;
        Action? notify = null;
        // Admission scans run one at a time under this gate, and the finally releases it on early
        // returns and exceptions alike.
        await lifetime.WorkflowGate.WaitAsync().ConfigureAwait(false);
        try
        {
            using (var scope = roster.Gate.EnterScope())
            {
                // A shutdown or an admission hold ends the scan before any store read.
                if (lifetime.ShuttingDown || AdmissionHeld)
                    return false;
            }
            // Without an active inference view, no worker route can be checked against a
            // connection, so nothing is admitted.
            if (inferenceView is null ||
                inferenceView.Availability != InferenceAvailability.Active)
                return false;
            foreach (var candidate in await store.ListWorkersAsync(
                new BackgroundWorkerQuery(
                    null,
                    null,
                    new HashSet<SessionStatus>
                    {
                        SessionStatus.Pending,
                        SessionStatus.Idle
                    })).ConfigureAwait(false))
            {
                // Workers of a disabled plugin family, and workers that already hold a slot, are
                // never admitted twice.
                if (workers.IsFamilyDisabled(
                        candidate.Worker.OwnerPluginId) ||
                    workers.HasSlot(candidate.Id))
                {
                    continue;
                }
                var candidateOwner = new ConversationOwner(candidate.Id);
                var lifecycle = await RequireSessionLifecycleAsync(
                    candidateOwner, CancellationToken.None).ConfigureAwait(false);
                StoredPromptQueueSnapshot? snapshot = null;
                switch (lifecycle.Status)
                {
                    case SessionStatus.Idle:
                        // An idle worker is resumed only if its last turn finished and the next
                        // eligible queued prompt is still Pending. For example, an idle worker
                        // whose last turn has no outcome is skipped here. A finished one whose
                        // next prompt is already claimed is skipped below.
                        if (candidate.Worker.Turns[^1].Outcome is null) continue;
                        snapshot = await store.ReadQueueAsync(
                            candidateOwner).ConfigureAwait(false);
                        if (snapshot.NextEligible?.State !=
                            PromptState.Pending)
                            continue;
                        break;
                    // Any non-idle status needs an unfinished last turn. The snapshot stays null,
                    // and that null later selects the fresh-activation path instead of the
                    // prompt-claim path.
                    default:
                        if (candidate.Worker.Turns[^1].Outcome is not null)
                            continue;
                        break;
                }
                try
                {
                    // The originating session must still pass the prompt-owner check; an
                    // InvalidOperationException from it only skips this candidate.
                    RequirePromptOwner(
                        candidate.Worker.OriginatingSessionId,
                        PromptControlFor(
                            candidate.Worker.OriginatingSessionId));
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
                // The connection must match the worker's route; a
                // missing, inactive or zero-capacity row is reported and the candidate skipped.
                var row = inferenceView.Current?.Connections.FirstOrDefault(
                    continuation => continuation.ConnectionId ==
                            candidate.Model.Route.ConnectionId);
                if (row is not { State: InferenceConnectionState.Available } ||
                    row.MaximumConcurrentWorkers is not > 0)
                {
                    ReportStoreError(
                        candidate.Worker.OriginatingSessionId,
                        "Worker connection '" +
                        candidate.Model.Route.ConnectionId +
                        "' is unavailable for admission.");
                    continue;
                }
                // A connection without spare capacity skips the candidate silently, unlike the
                // unavailable case above, which reports an error.
                if (!workers.CanAdmit(
                        row.ConnectionId,
                        row.MaximumConcurrentWorkers.Value))
                    continue;
                var activation = candidate;
                // Fresh activation first saves the lifecycle as Activating. A concurrency conflict
                // means another writer changed that lifecycle, so the candidate is left alone. The
                // active time is then recorded with a zero duration for the last turn, and the
                // returned record becomes the worker that runs.
                if (snapshot is null)
                {
                    try
                    {
                        await SaveSessionLifecycleAsync(
                            lifecycle with
                            {
                                Status = SessionStatus.Activating
                            }).ConfigureAwait(false);
                    }
                    catch (SessionStoreConcurrencyException)
                    {
                        continue;
                    }
                    activation = await store.RecordWorkerActiveTimeAsync(
                        candidate.Id,
                        candidate.Worker.Turns[^1].Number,
                        clock.GetUtcNow(),
                        TimeSpan.Zero).ConfigureAwait(false);
                }
                // The run id is generated before claiming so the claimed prompts and the scheduled
                // worker carry the same id.
                var runId = Guid.NewGuid();
                IReadOnlyList<StoredPromptClaim> claims =
                    Array.Empty<StoredPromptClaim>();
                if (snapshot is not null)
                {
                    try
                    {
                        // Claims are taken against the snapshot's revision, so a queue changed
                        // since the read raises a conflict and the candidate is skipped, as is one
                        // where nothing was claimed. This path leaves the lifecycle status
                        // untouched.
                        claims = (await store.TryClaimAsync(
                            candidateOwner,
                            snapshot.Revision,
                            runId).ConfigureAwait(false)).Value;
                    }
                    catch (SessionStoreConcurrencyException)
                    {
                        continue;
                    }
                    if (claims.Count == 0) continue;
                }
                var scheduled = new ScheduledWorker(activation)
                {
                    AdmittedTimestamp = clock.GetTimestamp(),
                    RunId = runId,
                    CommunicationClaims = claims
                };
                admitted = scheduled;
                // The slot is added before the run starts, so HasSlot and CanAdmit already see
                // this worker on the next scan; the break then limits the call to one admission.
                workers.AddSlot(scheduled);
                notify = PrepareWorkerNotification(activation);
                StartWorkerActivity(() => RunScheduledWorkerAsync(scheduled));
                break;
            }
        }
        finally { lifetime.WorkflowGate.Release(); }
        // The notification is deferred to here so it never runs while the workflow gate is held.
        if (admitted is null)
            return false;
        notify?.Invoke();
        return true;
    }
    private async Task<IReadOnlyList<AwaitedWork>> AwaitedWorkAsync(
        StoredSession owner,
        CancellationToken cancellationToken)
    {
        // Only sessions and projects have awaited work; every other kind gets an empty list.
        switch (owner.Kind)
        {
            case ConversationKind.Session:
            {
                // The whole session scan is synchronous and stays inside the roster gate, so
                // membership and statuses come from one consistent view.
                using var scope = roster.Gate.EnterScope();
                var work = new List<AwaitedWork>();
                var members = roster.Sessions.Values.Where(member =>
                    member.Worker is { } worker &&
                    worker.OriginatingSessionId == owner.Id);
                foreach (var member in members)
                {
                    // Idle members are not awaited; the remaining ones count only if activating,
                    // running, busy or queued.
                    if (member.Status == SessionStatus.Idle)
                    {
                        continue;
                    }
                    var control = executions.ExistingControl(member.Id);
                    // Awaiting and Activating members always count. Other non-idle members count
                    // only if their execution is running, their open session is busy, or they have
                    // queued items. For example, a Running-status member with no control, no busy
                    // session and an empty queue is omitted.
                    var item = member.Status switch
                    {
                        SessionStatus.Awaiting or
                        SessionStatus.Activating => true,
                        _ when control?.Running == true => true,
                        _ when OpenSession(member.Id)?.Busy == true => true,
                        _ => executions.Queue(member.Id) is { Items.Count: > 0 },
                    };
                    if (!item) continue;
                    // The active time is passed as null in the session case; only the project case
                    // fills it from a worker snapshot.
                    work.Add(new AwaitedWork(
                        member.Id,
                        ConversationKind.Worker,
                        member.Title,
                        control?.RunStarted,
                        null));
                }
                return work;
            }
            case ConversationKind.Project:
            {
                // The worker ids are copied under the gate so that the awaited store reads below
                // run without holding it.
                Guid[] scoped;
                using (var scope = roster.Gate.EnterScope())
                    scoped = roster.Sessions.Values
                        .Where(session => session.Kind ==
                            ConversationKind.Worker && session.ProjectId == owner.ProjectId)
                        .Select(session => session.Id)
                        .ToArray();
                var work = new List<AwaitedWork>();
                foreach (var candidateId in scoped)
                {
                    var candidate = await store.ReadWorkerAsync(
                        candidateId,
                        cancellationToken).ConfigureAwait(false);
                    // A worker missing from the store, or one for which WorkerSnapshotFor yields
                    // no snapshot, is left out of the list.
                    if (candidate is null) continue;
                    BackgroundWorkerSnapshot? snapshot;
                    using (var scope = roster.Gate.EnterScope())
                        snapshot = WorkerSnapshotFor(candidate);
                    if (snapshot is not null)
                    {
                        work.Add(new AwaitedWork(
                            snapshot.Id,
                            ConversationKind.Worker,
                            snapshot.Name,
                            snapshot.Started,
                            snapshot.ActiveTime));
                    }
                }
                return work;
            }
            default:
                return Array.Empty<AwaitedWork>();
        }
    }
}
