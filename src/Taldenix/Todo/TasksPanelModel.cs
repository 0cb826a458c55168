/*
 * Keeps the Tasks panel's state: the selected conversation's task list and, for a main
 * (non-worker) conversation, the lists of its running background workers. StartAsync subscribes to
 * coordinator list changes and worker events, and SelectAsync switches the owner and bumps a
 * selection revision so reads begun for an earlier selection drop their results. Reads and edits
 * go through coordinator.ExecuteAsync, and each read takes a number from a shared counter so a
 * late, older read cannot overwrite a newer one. All mutable fields are guarded by gate, and
 * Publish rebuilds the immutable TasksShown snapshot under it before raising Changed.
 */
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;
using System.Runtime;
using System.Text.Json;

namespace Taldenix.Todo;

/// <summary>Observable task-list state for the always-visible Tasks panel.</summary>
public sealed class TasksPanelModel(
    TodoCoordinator coordinator,
    IBackgroundWorkers workers,
    INotifier notifier,
    ILogger logger) : IAsyncDisposable
{
    private const string NoSelection = "Select a session to see its tasks.";
    private const string ReadFailure = "The task list could not be read: ";
    /// <summary>
    /// Workers in any of these statuses are listed, both by the initial query and when filtering
    /// later events, so idle and interrupted workers still appear.
    /// </summary>
    private static readonly HashSet<SessionStatus> RunningStatuses =
    [
        SessionStatus.Running,
        SessionStatus.Idle,
        SessionStatus.Interrupted
    ];

    /// <summary>
    /// Guards every mutable field below, including the settable properties of each WorkerState.
    /// </summary>
    private readonly System.Threading.Lock gate = new();
    private readonly List<WorkerState> running = [];
    /// <summary>
    /// Matches what Build returns with no owner and no failure.
    /// </summary>
    private TasksShown shown = new("Tasks", null, NoSelection, [], [], []);
    /// <summary>
    /// Revision counter bumped by each SelectAsync; async reads capture it and discard their result
    /// if it has moved on.
    /// </summary>
    private long selection;
    /// <summary>
    /// True during SelectAsync's first load, when reads store results without publishing so the
    /// load ends in a single Publish.
    /// </summary>
    private bool loading;
    private Owner? owner;
    private TodoItem[] tasks = [];
    private string? failure;
    /// <summary>
    /// Highest read number applied to tasks; if read 5 finishes after read 6 was applied, 5 &lt; 6
    /// and read 5 is dropped.
    /// </summary>
    private long ownerRead;
    private long reads;
    /// <summary>
    /// Non-null only while a non-worker owner is loading; holds worker events for replay after the
    /// load.
    /// </summary>
    private List<BackgroundWorkerEvent>? waiting;
    /// <summary>
    /// Token for the fire-and-forget reads started by change and worker events.
    /// </summary>
    private CancellationToken lifetime;
    private IPluginRegistration? workerEvents;
    private bool disposed;

    /// <summary>The atomic state published to the panel's main-thread consumers.</summary>
    public TasksShown Shown { get { lock (gate) return shown; } }

    /// <summary>Raised from arbitrary threads after <see cref="Shown"/> changes.</summary>
    public event Action? Changed;

    /// <summary>Subscribes to task-list and worker changes.</summary>
    public async Task StartAsync(CancellationToken lifetime)
    {
        // Stored before subscribing, so handlers fired by either subscription already have the
        // token.
        this.lifetime = lifetime;
        coordinator.Changed += OnListChanged;
        workerEvents = await workers.SubscribeAsync(
            (change, _) =>
            {
                OnWorkerEvent(change);
                return ValueTask.CompletedTask;
            },
            lifetime).ConfigureAwait(false);
    }

    /// <summary>Follows the focused conversation and reads its main and sub-workers' lists.</summary>
    public async Task SelectAsync(SessionSelection selection, CancellationToken cancellationToken)
    {
        // The owner name starts as the session title; for a worker session it may be replaced by
        // the worker's name below.
        var target = selection.Session is { } session
            ? new Owner(session.Id, session.ProjectId, session.Title, session.Kind == ConversationKind.Worker)
            : null;
        long revision;
        lock (gate)
        {
            // Bumping the revision under the lock invalidates every read still in flight for the
            // previous selection.
            revision = ++this.selection;
            owner = target;
            tasks = [];
            failure = null;
            running.Clear();
            loading = target is not null;
            // Worker owners show no sub-workers, so their events are not buffered.
            waiting = target is not null && !target.IsWorker ? [] : null;
        }
        if (target is null)
        {
            // Publishes the NoSelection state, since no read will follow.
            Publish();
            return;
        }

        try
        {
            if (target.IsWorker && await workers.GetAsync(target.Id, cancellationToken).ConfigureAwait(false)
                is { } ownWorker)
            {
                target = target with { Name = ownWorker.Name };
                // The renamed owner is stored only if no newer selection happened during the
                // lookup.
                lock (gate) if (revision == this.selection) owner = target;
            }
            // A failed owner read skips the worker query, and a worker owner has no sub-workers to
            // list.
            if (!await ReadOwnerAsync(revision, target, cancellationToken).ConfigureAwait(false) || target.IsWorker)
                return;

            var query = new BackgroundWorkerQuery(OriginatingSessionId: target.Id, Statuses: RunningStatuses);
            var state = (await workers.ListAsync(query, cancellationToken).ConfigureAwait(false))
                .Where(worker => !worker.Archived)
                .OrderBy(worker => worker.Created)
                .Select(worker => new WorkerState(worker))
                .ToArray();
            // If the selection changed, nothing is added; the finally block still runs but sees
            // the revision is stale.
            lock (gate)
            {
                if (revision != this.selection) return;
                running.AddRange(state);
            }

            // Each running worker reads and reports independently; one worker's delay must not hide
            // another or delay the tasks the user is looking at.
            await Task.WhenAll(state.Select(state => ReadWorkerAsync(revision, state, cancellationToken)))
                .ConfigureAwait(false);
        }
        catch (Exception error) when (!cancellationToken.IsCancellationRequested)
        {
            TodoLog.Failure(logger, $"The Tasks panel could not read the tasks of {target.Id}.", error);
            lock (gate)
            {
                // A set failure makes Build show the error message instead of any tasks.
                if (revision == this.selection) failure = error.Message;
            }
        }
        finally
        {
            // Runs on success, failure and cancellation, but only the still-current selection ends
            // loading, replays buffered events and publishes.
            List<BackgroundWorkerEvent>? buffered = null;
            bool current;
            lock (gate)
            {
                current = revision == this.selection;
                if (current)
                {
                    loading = false;
                    buffered = waiting;
                    waiting = null;
                }
            }
            if (current)
            {
                // Replayed in arrival order after loading is false, so each event is applied to
                // running rather than buffered again.
                foreach (var change in buffered ?? []) OnWorkerEvent(change);
                Publish();
            }
        }
    }

    /// <summary>Adds a task from the add row; blank names (the Enter after the last task) are ignored.</summary>
    public Task<bool> AddAsync(string text, CancellationToken cancellationToken) =>
        string.IsNullOrWhiteSpace(text)
            ? Task.FromResult(true)
            : ChangeAsync(() => TodoRequest.For("add", text), cancellationToken);

    public Task CompleteAsync(Guid taskId, CancellationToken cancellationToken) =>
        ChangeAsync(() => TodoRequest.For("complete", ids: [taskId]), cancellationToken);

    public Task ReopenAsync(Guid taskId, CancellationToken cancellationToken) =>
        ChangeAsync(() => TodoRequest.For("reopen", id: taskId), cancellationToken);

    public Task BlockAsync(Guid taskId, string reason, CancellationToken cancellationToken) =>
        ChangeAsync(() => TodoRequest.For("block", id: taskId, reason: reason), cancellationToken);

    public Task EditAsync(Guid taskId, string text, CancellationToken cancellationToken)
    {
        lock (gate)
        {
            var current = tasks.FirstOrDefault(task => task.Id == taskId);
            // A trimmed text equal to the current one sends nothing; an id missing from the local
            // list is still sent, so the coordinator decides.
            if (current is not null && current.Text == text.Trim()) return Task.CompletedTask;
        }
        return ChangeAsync(() => TodoRequest.For("edit", text: text, id: taskId), cancellationToken);
    }

    public Task MoveAsync(Guid taskId, int openIndex, CancellationToken cancellationToken)
    {
        Guid[] order;
        lock (gate)
        {
            // Done tasks keep their own order; the drag reorders among open and blocked ones only.
            var open = tasks.Where(task => task.Status != "done" && task.Id != taskId).Select(task => task.Id).ToList();
            // With open tasks A, B, C (the moved D removed) and openIndex 1, the order becomes A,
            // D, B, C; an index of -3 clamps to 0 and 99 to the end. Blocked tasks count as open
            // here.
            open.Insert(Math.Clamp(openIndex, 0, open.Count), taskId);
            var combined = new List<Guid>();
            combined.AddRange(open);
            // Done tasks are appended after the open ones, in their current order.
            combined.AddRange(tasks.Where(task => task.Status == "done").Select(task => task.Id));
            order = [.. combined];
        }
        return ChangeAsync(() => TodoRequest.For("reorder", order: order), cancellationToken);
    }

    public Task RemoveAsync(Guid taskId, CancellationToken cancellationToken) =>
        ChangeAsync(() => TodoRequest.For("remove", ids: [taskId]), cancellationToken);

    public Task ClearDoneAsync(CancellationToken cancellationToken) =>
        ChangeAsync(() => TodoRequest.For("clear-done"), cancellationToken);

    /// <summary>Publishes a view-level failure (for example a drop rejected before reaching the list).</summary>
    public void ShowFailure(string message, Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        TodoLog.Failure(logger, message, error);
        // This failure hides the list until a later owner read, which overwrites failure, or a new
        // selection clears it.
        lock (gate) failure = error.Message;
        Publish();
    }

    public async ValueTask DisposeAsync()
    {
        // Once set, OnListChanged, OnWorkerEvent and Publish all return early.
        lock (gate) disposed = true;
        coordinator.Changed -= OnListChanged;
        if (workerEvents is not null) await workerEvents.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Owner and revision are captured once, so the re-read after a refusal targets the list that
    /// was changed; the request factory runs only after an owner exists.
    /// </summary>
    private async Task<bool> ChangeAsync(Func<TodoRequest> request, CancellationToken cancellationToken)
    {
        Owner? target;
        long revision;
        lock (gate)
        {
            target = owner;
            revision = selection;
        }
        if (target is null) return false;
        try
        {
            var result = await coordinator.ExecuteAsync(
                request(),
                new ConversationOwner(target.Id),
                target.ProjectId,
                null,
                cancellationToken).ConfigureAwait(false);
            if (result.UnknownTaskIds is { Length: > 0 })
                throw new TodoException("task-not-found", "The task does not exist in this list.");
            return true;
        }
        catch (Exception error) when (IsListFailure(error))
        {
            // CancellationToken.None keeps a cancelled caller token from suppressing the toast.
            await notifier.NotifyAsync(new ToastNotification(
                "Tasks",
                "The task list could not be saved: " + error.Message,
                ToastLevel.Error), CancellationToken.None).ConfigureAwait(false);
            // On a shared task list the acting panel's refusal may mean a worker changed the list;
            // re-reading makes the refusal and the current list agree instead of trusting local state.
            await ReadOwnerAsync(revision, target, cancellationToken).ConfigureAwait(false);
            return false;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Exceptions that are neither list failures nor caller cancellation propagate to the
            // caller.
            return false;
        }
    }

    /// <summary>
    /// The id may match the owner, a running worker, or neither; each match gets its own background
    /// read.
    /// </summary>
    private void OnListChanged(Guid id)
    {
        Owner? owner;
        WorkerState? worker;
        long revision;
        lock (gate)
        {
            if (disposed) return;
            revision = selection;
            // The owner is matched by id so a change to an unrelated list triggers no owner read.
            owner = this.owner is { } current && current.Id == id ? this.owner : null;
            worker = running.FirstOrDefault(state => state.Id == id);
        }
        if (owner is not null) _ = Quietly(ReadOwnerAsync(revision, owner, lifetime));
        if (worker is not null) _ = Quietly(ReadWorkerAsync(revision, worker, lifetime));
    }

    /// <summary>
    /// Only events whose originating session is the current non-worker owner are handled.
    /// </summary>
    private void OnWorkerEvent(BackgroundWorkerEvent change)
    {
        var snapshot = change.Snapshot;
        WorkerState? read = null;
        var publish = false;
        long revision;
        lock (gate)
        {
            if (disposed || owner is not { IsWorker: false } current || snapshot.OriginatingSessionId != current.Id)
                return;
            if (loading)
            {   // The first read already lists this conversation's workers; replaying opening
                // events afterwards could reinsert an entry the read just removed (a worker that
                // ended or was archived in the gap between the two queries).
                waiting?.Add(change);
                return;
            }
            revision = selection;
            // An event lists a worker only if it is not removed, not archived and in a running
            // status.
            var listed = !change.Removed && !snapshot.Archived && RunningStatuses.Contains(snapshot.Status);
            var index = running.FindIndex(state => state.Id == snapshot.Id);
            if (index < 0 && listed)
            {
                read = new WorkerState(snapshot);
                running.Add(read);
                // Re-sorting by creation time keeps the same order the initial query produced.
                running.Sort((left, right) => left.Created.CompareTo(right.Created));
                publish = true;
            }
            else if (index >= 0 && !listed)
            {
                running.RemoveAt(index);
                publish = true;
            }
            else if (index >= 0 && running[index] is { Tasks: null, Reading: false } state)
            {
                read = state;
            }
        }
        if (publish) Publish();
        if (read is not null) _ = Quietly(ReadWorkerAsync(revision, read, lifetime));
    }

    /// <summary>The current call publishes its result even when the displayed task list is unchanged.</summary>
    private async Task<bool> ReadOwnerAsync(long revision, Owner target, CancellationToken cancellationToken)
    {
        // The counter is shared with worker reads; only the ordering of the numbers matters.
        var read = Interlocked.Increment(ref reads);
        var list = Array.Empty<TodoItem>();
        string? error = null;
        try
        {
            list = (await coordinator.ExecuteAsync(
                TodoRequest.For("list"),
                new ConversationOwner(target.Id),
                target.ProjectId,
                null,
                cancellationToken).ConfigureAwait(false)).Tasks;
        }
        catch (Exception failure) when (!cancellationToken.IsCancellationRequested)
        {
            error = failure.Message;
            TodoLog.Failure(logger, $"The Tasks panel could not read the task list of {target.Id}.", failure);
        }
        bool publish;
        lock (gate)
        {
            // A stale read applies nothing but still reports whether it succeeded.
            if (revision != selection || read < ownerRead) return error is null;
            ownerRead = read;
            tasks = list;
            failure = error;
            // During the first load the SelectAsync finally block publishes instead.
            publish = !loading;
        }
        if (publish) Publish();
        return error is null;
    }

    /// <summary>A worker whose directory left (removed between the list and this read) is not an
    /// error to report; the entry simply stops appearing once the change event arrives.</summary>
    private async Task ReadWorkerAsync(long revision, WorkerState worker, CancellationToken cancellationToken)
    {
        var read = Interlocked.Increment(ref reads);
        // Reading stops OnWorkerEvent from starting a second read for this entry.
        lock (gate) worker.Reading = true;
        TodoItem[]? list = null;
        string? error = null;
        try
        {
            list = (await coordinator.ExecuteAsync(
                TodoRequest.For("list"),
                new ConversationOwner(worker.Id),
                worker.ProjectId,
                null,
                cancellationToken).ConfigureAwait(false)).Tasks;
        }
        catch (TodoException unavailable) when (unavailable.Code == "owner-unavailable")
        {
            // The worker's list directory left between the event and the read (removed or foreign).
        }
        catch (Exception failure) when (!cancellationToken.IsCancellationRequested)
        {
            error = failure.Message;
            TodoLog.Failure(logger, $"The Tasks panel could not read the task list of worker {worker.Id}.", failure);
        }
        finally { lock (gate) worker.Reading = false; }

        bool publish;
        lock (gate)
        {
            // running holds WorkerState objects compared by reference, so an entry removed or
            // replaced by a new selection rejects this result.
            if (revision != selection || !running.Contains(worker) || read < worker.Read) return;
            worker.Read = read;
            // After owner-unavailable, list and error are both null and the entry shows as
            // starting.
            worker.Tasks = list;
            worker.Failure = error;
            publish = !loading;
        }
        if (publish) Publish();
    }

    private void Publish()
    {
        lock (gate)
        {
            if (disposed) return;
            shown = Build();
        }
        // Raised outside the lock on whichever thread published.
        Changed?.Invoke();
    }

    private TasksShown Build()
    {
        // A failure takes precedence over the owner's tasks and leaves the owner status empty.
        if (failure is not null)
            return new TasksShown("Tasks", owner is null ? null : new TasksOwner(owner.Id, owner.ProjectId, owner.Name, owner.IsWorker, string.Empty), ReadFailure + failure, [], [], []);
        if (owner is not { } selected)
            return new TasksShown("Tasks", null, NoSelection, [], [], []);

        var open = tasks.Where(task => task.Status != "done").ToArray();
        var done = tasks.Where(task => task.Status == "done").ToArray();
        var blocked = open.Count(task => task.Status == "blocked");
        // With 3 open tasks (1 of them blocked) and 2 done, the status is "3 open · 1 blocked · 2
        // done" and the title "Tasks 3".
        var status = tasks.Length == 0
            ? "No tasks"
            : $"{open.Length} open" +
              (blocked > 0 ? $" · {blocked} blocked" : string.Empty) +
              (done.Length > 0 ? $" · {done.Length} done" : string.Empty);
        // A worker owner shows no worker entries.
        var workers = selected.IsWorker ? [] : running.Select(worker => worker.Shown()).ToArray();
        return new TasksShown(
            open.Length == 0 ? "Tasks" : $"Tasks {open.Length}",
            new TasksOwner(selected.Id, selected.ProjectId, selected.Name, selected.IsWorker, status),
            null,
            open,
            done,
            workers);
    }

    /// <summary>
    /// These exceptions get a toast and a re-read in ChangeAsync; any other exception propagates.
    /// </summary>
    private static bool IsListFailure(Exception error) =>
        error is TodoException or IOException or UnauthorizedAccessException or KeyNotFoundException
            or System.Text.Json.JsonException;

    /// <summary>
    /// Lets fire-and-forget reads end on cancellation without raising OperationCanceledException.
    /// </summary>
    private static async Task Quietly(Task work)
    {
        try { await work.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    private sealed record Owner(Guid Id, Guid ProjectId, string Name, bool IsWorker);

    /// <summary>
    /// Entries are identified by reference; their settable properties are changed only under gate.
    /// </summary>
    private sealed class WorkerState(BackgroundWorkerSnapshot worker)
    {
        public Guid Id { get; } = worker.Id;
        public Guid ProjectId { get; } = worker.ProjectId;
        public string Name { get; } = worker.Name;
        public DateTimeOffset Created { get; } = worker.Created;
        public TodoItem[]? Tasks { get; set; }
        public string? Failure { get; set; }
        /// <summary>
        /// Highest read number applied to this entry, used like ownerRead.
        /// </summary>
        public long Read { get; set; }
        public bool Reading { get; set; }

        public WorkerTasks Shown()
        {   // Unread and unreadable entries keep the live dot; only a read list volunteers emptiness.
            // A read list of 4 tasks with 1 done shows "1 of 4 done".
            var status = Failure is { } error
                ? ReadFailure + error
                : Tasks is { } list
                    ? $"{list.Count(task => task.Status == "done")} of {list.Length} done"
                    : "starting";
            return new WorkerTasks(Id, Name, status, Tasks ?? []);
        }
    }
}
