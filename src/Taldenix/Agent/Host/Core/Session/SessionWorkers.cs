/*
 * Tracks, under one lock and keyed by worker id, which workers hold a scheduling slot, a workspace
 * acquisition, an execution or a maintenance run, along with disabled plugin families, two change
 * subscriptions, the admission pump and open activities. Removal methods compare by reference, so
 * a stale owner cannot evict a newer one registered for the same worker. Wake sets a flag and
 * starts a pump only if none exists; BeginPumpPass clears the flag, and EndPumpPass either
 * requests another pass or clears the pump so the next Wake starts a fresh one.
 */
namespace Taldenix.Agent.Host.Core.Session;


internal sealed class SessionWorkers
{
    /// <summary>
    /// Guards every collection plus pump and wakeRequested; the two subscription fields use
    /// interlocked operations instead.
    /// </summary>
    private readonly Lock gate = new();
    private readonly Dictionary<Guid, ScheduledWorker> slots = [];
    private readonly Dictionary<Guid, OwnedWorkspaceAcquisition> acquisitions = [];
    private readonly Dictionary<Guid, OwnedWorkerExecution> executions = [];
    private readonly Dictionary<Guid, OwnedWorkerMaintenance> maintenance = [];
    /// <summary>
    /// Ordinal comparison treats plugin ids that differ only in case as different families.
    /// </summary>
    private readonly HashSet<string> disabledFamilies = new(StringComparer.Ordinal);
    private readonly HashSet<WorkerActivity> activities = [];
    private IChangeSubscription? settingsSubscription;
    private IChangeSubscription? inferenceSubscription;
    private Task? pump;
    private bool wakeRequested;

    /// <summary>
    /// Maintenance runs are not counted. Worker A holding a slot and an execution on "c1" plus
    /// worker B acquiring on "c1" gives {"c1": 2}.
    /// </summary>
    internal IReadOnlyDictionary<string, int> OccupiedByConnection()
    {
        using (gate.EnterScope())
            // A worker counts once per connection while it holds a slot,
            // an acquisition or an execution, even if it holds several at once.
            return slots.Values
                .Select(slot => slot.Worker)
                .Concat(acquisitions.Values.Select(owned => owned.Worker))
                .Concat(executions.Values.Select(owned => owned.Worker))
                .DistinctBy(worker => worker.Id)
                .GroupBy(worker => worker.Model.Route.ConnectionId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
    }

    /// <summary>
    /// A maximum of zero or less admits nothing; a connection with no workers counts as 0, so
    /// maximum 2 admits until two distinct workers occupy it.
    /// </summary>
    internal bool CanAdmit(string connectionId, int maximum)
        => maximum > 0 && OccupiedByConnection().GetValueOrDefault(connectionId) < maximum;

    internal bool HasSlot(Guid workerId)
    {
        using (gate.EnterScope())
            return slots.ContainsKey(workerId);
    }

    internal ScheduledWorker? Slot(Guid workerId)
    {
        using (gate.EnterScope())
            return slots.GetValueOrDefault(workerId);
    }

    /// <summary>
    /// Dictionary.Add throws if the worker already has a slot.
    /// </summary>
    internal void AddSlot(ScheduledWorker scheduled)
    {
        using (gate.EnterScope())
            slots.Add(scheduled.Worker.Id, scheduled);
    }

    /// <summary>
    /// A ScheduledWorker replaced by another instance for the same worker no longer owns the slot.
    /// </summary>
    internal bool OwnsSlot(ScheduledWorker scheduled)
    {
        using (gate.EnterScope())
            return ReferenceEquals(slots.GetValueOrDefault(scheduled.Worker.Id), scheduled);
    }

    /// <summary>
    /// Does nothing if the slot was already released or now belongs to another instance.
    /// </summary>
    internal void ReleaseSlot(ScheduledWorker scheduled)
    {
        using (gate.EnterScope())
            if (ReferenceEquals(slots.GetValueOrDefault(scheduled.Worker.Id), scheduled))
                slots.Remove(scheduled.Worker.Id);
    }

    /// <summary>
    /// The predicate runs while the lock is held; the result is a snapshot array.
    /// </summary>
    internal ScheduledWorker[] SlotsWhere(Func<StoredSession, bool> predicate)
    {
        using (gate.EnterScope())
            return [.. slots.Values.Where(slot => predicate(slot.Worker))];
    }

    internal void AddAcquisition(OwnedWorkspaceAcquisition owned)
    {
        using (gate.EnterScope())
        {
            // Rejects a second attempt for the same worker before Add, giving a specific message.
            if (acquisitions.ContainsKey(owned.Worker.Id))
                throw new InvalidOperationException("The worker already owns an acquisition attempt.");
            acquisitions.Add(owned.Worker.Id, owned);
        }
    }

    internal bool HasAcquisition(Guid workerId)
    {
        using (gate.EnterScope())
            return acquisitions.ContainsKey(workerId);
    }

    /// <summary>
    /// Marks the entry but leaves it registered; returns null when the worker has no acquisition.
    /// </summary>
    internal OwnedWorkspaceAcquisition? CloseAcquisition(Guid workerId)
    {
        using (gate.EnterScope())
        {
            if (!acquisitions.TryGetValue(workerId, out OwnedWorkspaceAcquisition? owned))
                return null;
            owned.Closing = true;
            return owned;
        }
    }

    internal OwnedWorkspaceAcquisition[] AcquisitionsWhere(Func<StoredSession, bool> predicate)
    {
        using (gate.EnterScope())
            return [.. acquisitions.Values.Where(owned => predicate(owned.Worker))];
    }

    /// <summary>
    /// An entry that is not closing is removed on any call, while a closing one stays until
    /// lifecycleSettled is true; in both cases only the exact registered instance is removed.
    /// </summary>
    internal void ForgetAcquisition(
        Guid workerId,
        OwnedWorkspaceAcquisition owned,
        bool lifecycleSettled)
    {
        using (gate.EnterScope())
            if ((!owned.Closing || lifecycleSettled)
                && acquisitions.TryGetValue(workerId, out OwnedWorkspaceAcquisition? current)
                && ReferenceEquals(current, owned))
                acquisitions.Remove(workerId);
    }

    internal bool HasExecution(Guid workerId)
    {
        using (gate.EnterScope())
            return executions.ContainsKey(workerId);
    }

    internal OwnedWorkerExecution? Execution(Guid workerId)
    {
        using (gate.EnterScope())
            return executions.GetValueOrDefault(workerId);
    }

    /// <summary>
    /// Dictionary.Add throws if the worker already has an execution.
    /// </summary>
    internal void AddExecution(OwnedWorkerExecution owned)
    {
        using (gate.EnterScope())
            executions.Add(owned.Worker.Id, owned);
    }

    internal bool IsCurrentExecution(OwnedWorkerExecution owned)
    {
        using (gate.EnterScope())
            return executions.TryGetValue(owned.Worker.Id, out OwnedWorkerExecution? current)
                && ReferenceEquals(current, owned);
    }

    /// <summary>
    /// Returns true only when this exact instance was registered and has now been removed.
    /// </summary>
    internal bool ForgetExecution(OwnedWorkerExecution owned)
    {
        using (gate.EnterScope())
        {
            if (!executions.TryGetValue(owned.Worker.Id, out OwnedWorkerExecution? current)
                || !ReferenceEquals(current, owned))
                return false;
            executions.Remove(owned.Worker.Id);
            return true;
        }
    }

    internal OwnedWorkerExecution[] ExecutionsWhere(Func<StoredSession, bool> predicate)
    {
        using (gate.EnterScope())
            return [.. executions.Values.Where(owned => predicate(owned.Worker))];
    }

    /// <summary>
    /// Sorted by worker id so callers see a stable order.
    /// </summary>
    internal OwnedWorkerExecution[] Executions()
    {
        using (gate.EnterScope())
            return [.. executions.Values.OrderBy(owned => owned.Worker.Id)];
    }

    /// <summary>
    /// Slots and maintenance runs are not counted here.
    /// </summary>
    internal bool HasResources(Guid workerId)
    {
        using (gate.EnterScope())
            return acquisitions.ContainsKey(workerId) || executions.ContainsKey(workerId);
    }

    internal OwnedWorkerMaintenance? Maintenance(Guid workerId)
    {
        using (gate.EnterScope())
            return maintenance.GetValueOrDefault(workerId);
    }

    internal void AddMaintenance(OwnedWorkerMaintenance owned)
    {
        using (gate.EnterScope())
            maintenance.Add(owned.Worker.Id, owned);
    }

    internal void ForgetMaintenance(OwnedWorkerMaintenance owned)
    {
        using (gate.EnterScope())
            if (ReferenceEquals(maintenance.GetValueOrDefault(owned.Worker.Id), owned))
                maintenance.Remove(owned.Worker.Id);
    }

    internal OwnedWorkerMaintenance[] MaintenanceWhere(Func<StoredSession, bool> predicate)
    {
        using (gate.EnterScope())
            return [.. maintenance.Values.Where(owned => predicate(owned.Worker))];
    }

    /// <summary>
    /// Collects awaitable tasks in the order execution, maintenance, slot; acquisitions contribute
    /// nothing because they carry no task.
    /// </summary>
    internal Task[] OwnerSettlements(Guid workerId)
    {
        using (gate.EnterScope())
        {
            List<Task> settlements = [];
            if (executions.TryGetValue(workerId, out OwnedWorkerExecution? execution))
                settlements.Add(execution.Settled.Task);
            if (maintenance.TryGetValue(workerId, out OwnedWorkerMaintenance? current))
                settlements.Add(current.Settled);
            if (slots.TryGetValue(workerId, out ScheduledWorker? slot))
                settlements.Add(slot.Released.Task);
            return [.. settlements];
        }
    }

    /// <summary>
    /// Activities and the pump are ignored; only the four ownership maps must be empty.
    /// </summary>
    internal bool Settled
    {
        get
        {
            using (gate.EnterScope())
                return acquisitions.Count == 0
                    && executions.Count == 0
                    && maintenance.Count == 0
                    && slots.Count == 0;
        }
    }

    /// <summary>
    /// Repeated calls with the same value leave the set unchanged.
    /// </summary>
    internal void SetFamilyEnabled(string pluginId, bool enabled)
    {
        using (gate.EnterScope())
        {
            if (enabled)
                _ = disabledFamilies.Remove(pluginId);
            else
                _ = disabledFamilies.Add(pluginId);
        }
    }

    internal bool IsFamilyDisabled(string pluginId)
    {
        using (gate.EnterScope())
            return disabledFamilies.Contains(pluginId);
    }

    internal string[] DisabledFamilies()
    {
        using (gate.EnterScope())
            return [.. disabledFamilies];
    }

    /// <summary>
    /// Adds to the current set without re-enabling families that are missing from the input.
    /// </summary>
    internal void RestoreDisabledFamilies(IEnumerable<string> families)
    {
        using (gate.EnterScope())
            disabledFamilies.UnionWith(families);
    }

    internal bool ObservesSettings
        => Volatile.Read(ref settingsSubscription) is not null;

    /// <summary>
    /// Succeeds only when no subscription is held; on false the existing one stays and the caller
    /// keeps ownership of the argument.
    /// </summary>
    internal bool KeepSettingsSubscription(IChangeSubscription subscription)
        => Interlocked.CompareExchange(ref settingsSubscription, subscription, null) is null;

    /// <summary>
    /// Removes and returns the subscription, so at most one caller receives it for disposal.
    /// </summary>
    internal IChangeSubscription? TakeSettingsSubscription()
        => Interlocked.Exchange(ref settingsSubscription, null);

    internal bool ObservesInference
        => Volatile.Read(ref inferenceSubscription) is not null;

    internal bool KeepInferenceSubscription(IChangeSubscription subscription)
        => Interlocked.CompareExchange(ref inferenceSubscription, subscription, null) is null;

    internal IChangeSubscription? TakeInferenceSubscription()
        => Interlocked.Exchange(ref inferenceSubscription, null);

    /// <summary>
    /// A completed task when no pump is running.
    /// </summary>
    internal Task AdmissionPass
    {
        get
        {
            using (gate.EnterScope())
                return pump ?? Task.CompletedTask;
        }
    }

    // Wakeup can arrive between testing pump and assigning it. Start the task
    // only while holding this gate so every wakeup has one current pump.
    internal void Wake(Func<Task> start)
    {
        using (gate.EnterScope())
        {
            wakeRequested = true;
            // When a pump already exists, only the flag is set for that pump to notice; Task.Run
            // puts start on the thread pool.
            pump ??= SessionExecutionContext.StartWithoutFlow(() => Task.Run(start));
        }
    }

    /// <summary>
    /// Clearing at the start of a pass lets a wake arriving during the pass set the flag again for
    /// EndPumpPass to see.
    /// </summary>
    internal void BeginPumpPass()
    {
        using (gate.EnterScope())
            wakeRequested = false;
    }

    /// <summary>
    /// A Wake during the pass returns true and keeps the pump for another pass; otherwise pump
    /// becomes null so the next Wake starts a new one.
    /// </summary>
    internal bool EndPumpPass(bool shuttingDown)
    {
        using (gate.EnterScope())
        {
            // A wake during shutdown is deliberately discarded with the pump.
            if (wakeRequested && !shuttingDown)
                return true;
            pump = null;
            return false;
        }
    }

    /// <summary>
    /// Clears the pump regardless of pending wakes; a later Wake starts a new one.
    /// </summary>
    internal void PumpFailed()
    {
        using (gate.EnterScope())
            pump = null;
    }

    internal WorkerActivity BeginActivity()
    {
        // Built outside the lock; only registration needs it.
        WorkerActivity activity = new(this);
        using (gate.EnterScope())
            activities.Add(activity);
        return activity;
    }

    /// <summary>
    /// Snapshot of activities not yet disposed.
    /// </summary>
    internal Task[] ActivityCompletions()
    {
        using (gate.EnterScope())
            return [.. activities.Select(activity => activity.Completion.Task)];
    }

    /// <summary>
    /// Removing and completing under one lock means a later snapshot never includes a finished
    /// activity; a repeated Dispose changes nothing.
    /// </summary>
    private void End(WorkerActivity activity)
    {
        using (gate.EnterScope())
        {
            _ = activities.Remove(activity);
            _ = activity.Completion.TrySetResult();
        }
    }

    /// <summary>
    /// Disposable handle whose Completion finishes when it is disposed.
    /// </summary>
    internal sealed class WorkerActivity(SessionWorkers owner) : IDisposable
    {
        internal TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Dispose()
            => owner.End(this);
    }
}
