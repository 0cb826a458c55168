using Serilog;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// What SessionManager publishes about its sessions and projects: the views and their change feeds,
/// unread and attention state, response feeds, and the background resources with the publishers
/// and sources that keep them. The manager calls it under its roster gate; the leases, publishers
/// and sources, which are also touched outside that gate, have a lock of their own.
/// </summary>
internal sealed class SessionObservations
{
    private const string Publisher = "SessionManager";
    private readonly ILogger logger;
    private readonly Lock gate = new();
    private readonly Dictionary<Guid, ChangeFeed<PluginResponse>> responseFeeds = [];
    private readonly ViewSet<ProjectSnapshot> projects = new();
    private readonly ViewSet<SessionSnapshot> sessions = new();
    private readonly Dictionary<Guid, long> changedAt = [];
    private readonly Dictionary<Guid, int> totals = [];
    private readonly Dictionary<Guid, int> reads = [];
    private readonly Dictionary<Guid, int> acknowledged = [];
    private readonly Dictionary<Guid, int> windowReads = [];
    private readonly Dictionary<Guid, SessionAttentionEvidence> attention = [];
    private readonly HashSet<IAsyncDisposable> leases = [];
    private readonly HashSet<BackgroundEventOwner> publishers = [];
    private readonly HashSet<IChangeSubscription> sources = [];
    private readonly Dictionary<NativeSession, IChangeSubscription> nativeResources = [];
    private readonly HashSet<NativeSession> retiring = [];
    private readonly List<Task> drains = [];
    private TaskCompletionSource? backgroundStart;
    private bool catalogSeen;
    private long revision;

    public SessionObservations(ILogger logger)
    {
        this.logger = logger;
        Changes = new ChangeSignal(Publisher, logger);
        ProjectChanges = new ChangeFeed<ProjectChanged>("Projects.Changed", Publisher, logger);
        SessionChanges = new ChangeFeed<SessionChanged>("Sessions.Changed", Publisher, logger);
        SelectionChanges = new ChangeFeed<SessionSelection>("Sessions.SelectionChanged", Publisher, logger);
        WorkerChanges = new ChangeFeed<BackgroundWorkerEvent>("Workers.Changed", Publisher, logger);
        AllResponses = new ChangeFeed<PluginResponse>("Responses.Received", Publisher, logger);
    }

    /// <summary>A publisher of background events kept until the manager closes it.</summary>
    internal sealed class BackgroundEventOwner(IAsyncDisposable owner, Func<ValueTask> close,
        Func<CancellationToken, Task> drain, Action throwIfReentrant)
    {
        internal IAsyncDisposable Owner { get; } = owner;
        internal Func<ValueTask> Close { get; } = close;
        internal Func<CancellationToken, Task> Drain { get; } = drain;
        internal Action ThrowIfReentrant { get; } = throwIfReentrant;
    }

    internal ChangeSignal Changes { get; }
    internal ChangeFeed<ProjectChanged> ProjectChanges { get; }
    internal ChangeFeed<SessionChanged> SessionChanges { get; }
    internal ChangeFeed<SessionSelection> SelectionChanges { get; }
    internal ChangeFeed<BackgroundWorkerEvent> WorkerChanges { get; }
    internal ChangeFeed<PluginResponse> AllResponses { get; }

    /// <summary>Raised, outside the roster gate, for each background resource that changed.</summary>
    internal event EventHandler<BackgroundNotice>? BackgroundChanged;

    // Views, in their published order.
    internal IEnumerable<ManagedView<ProjectSnapshot>> PublishedProjects => projects.Order;
    internal IEnumerable<ManagedView<SessionSnapshot>> PublishedSessions => sessions.Order;
    internal ManagedView<ProjectSnapshot>? ProjectView(Guid projectId) => projects.ById.GetValueOrDefault(projectId);
    internal ManagedView<SessionSnapshot>? SessionView(Guid sessionId) => sessions.ById.GetValueOrDefault(sessionId);

    internal ViewChanges<ProjectSnapshot> ReconcileProjects(IEnumerable<(Guid Id, ProjectSnapshot Snapshot)> current,
        Func<ProjectSnapshot, ProjectSnapshot, bool> areEquivalent, Func<ProjectSnapshot, ProjectSnapshot> repair) =>
        projects.Reconcile(current, areEquivalent, repair, _ => { });

    /// <summary>Like ReconcileProjects; a session that leaves is recorded as changed at the next revision.</summary>
    internal ViewChanges<SessionSnapshot> ReconcileSessions(IEnumerable<(Guid Id, SessionSnapshot Snapshot)> current,
        Func<SessionSnapshot, SessionSnapshot, bool> areEquivalent, Func<SessionSnapshot, SessionSnapshot> repair) =>
        sessions.Reconcile(current, areEquivalent, repair, id => NextRevision(id));

    /// <summary>Advances the conversation revision; a session's own change is one step, recorded against it.</summary>
    internal long NextRevision(Guid? session)
    {
        lock (gate)
        {
            if (session is { } id) changedAt[id] = revision + 1;
            return ++revision;
        }
    }

    /// <summary>The current revision and the conversations changed or removed after the given one.</summary>
    internal (long Revision, IReadOnlySet<Guid> Removed) ChangesSince(long since)
    {
        lock (gate) return (revision, changedAt.Where(pair => pair.Value > since).Select(pair => pair.Key).ToHashSet());
    }

    // Unread state: a session is unread while it holds more messages than were last read.
    internal bool IsUnread(Guid sessionId) => totals.GetValueOrDefault(sessionId) > reads.GetValueOrDefault(sessionId);

    internal void MarkRead(Guid sessionId, int totalMessages)
    {
        totals[sessionId] = Math.Max(totals.GetValueOrDefault(sessionId), totalMessages);
        reads[sessionId] = Math.Max(reads.GetValueOrDefault(sessionId), totalMessages);
        windowReads.Remove(sessionId);
    }

    /// <summary>A read seen while the window showed the session; it applies once the session is open.</summary>
    internal void RecordWindowRead(Guid sessionId, int totalMessages) =>
        windowReads[sessionId] = Math.Max(windowReads.GetValueOrDefault(sessionId), totalMessages);

    /// <summary>Applies the pending window reads of open sessions; returns those whose unread state changed.</summary>
    internal List<Guid> ApplyWindowReads(Func<Guid, bool> isOpen)
    {
        List<Guid> changed = [];
        foreach (var (sessionId, total) in windowReads.ToArray())
        {
            if (!isOpen(sessionId)) continue;
            var unread = IsUnread(sessionId);
            MarkRead(sessionId, total);
            if (unread != IsUnread(sessionId)) changed.Add(sessionId);
        }
        return changed;
    }

    /// <summary>
    /// Records a session's message count. A visible session is read at once. Returns whether the
    /// progress since the last idle point is unseen, so a stopped turn can be announced once.
    /// </summary>
    internal bool ObserveProgress(Guid sessionId, IReadOnlyList<ChatMessage> messages, int offset, bool running, bool conceivablyVisible)
    {
        var total = offset + messages.Count;
        totals[sessionId] = total;
        if (conceivablyVisible) MarkRead(sessionId, total);
        var unseen = total > acknowledged.GetValueOrDefault(sessionId) && IsUnread(sessionId);
        if (!running) acknowledged[sessionId] = total;
        return unseen;
    }

    internal SessionAttentionEvidence? Attention(Guid sessionId) => attention.GetValueOrDefault(sessionId);

    /// <summary>Keeps the newest evidence; an older sequence never replaces a newer one.</summary>
    internal void ObserveAttention(Guid sessionId, SessionAttentionEvidence evidence)
    {
        if (!attention.TryGetValue(sessionId, out var current) || evidence.Sequence >= current.Sequence)
            attention[sessionId] = evidence;
    }

    internal bool ObservingWindow { get; private set; }
    internal void StartObservingWindow() => ObservingWindow = true;
    internal void StopObservingWindow() => ObservingWindow = false;

    // Response feeds, one a session, made on first subscription.
    internal ChangeFeed<PluginResponse> ResponseFeed(Guid sessionId)
    {
        lock (gate)
        {
            if (!responseFeeds.TryGetValue(sessionId, out var feed))
                responseFeeds[sessionId] = feed = new ChangeFeed<PluginResponse>("Responses.Received", Publisher, logger);
            return feed;
        }
    }

    internal ChangeFeed<PluginResponse>? ExistingResponseFeed(Guid sessionId)
    {
        lock (gate) return responseFeeds.GetValueOrDefault(sessionId);
    }

    /// <summary>Closes the feeds of sessions that can no longer receive a response.</summary>
    internal void PruneResponseFeeds(Func<Guid, bool> canReceive)
    {
        lock (gate)
            foreach (var (sessionId, feed) in responseFeeds.ToArray())
                if (!canReceive(sessionId))
                {
                    responseFeeds.Remove(sessionId);
                    _ = feed.CloseAsync().AsTask();
                }
    }

    /// <summary>Closes every response feed and waits for the deliveries in flight.</summary>
    internal async Task DrainAllResponsesAsync(CancellationToken cancellationToken)
    {
        ChangeFeed<PluginResponse>[] feeds;
        lock (gate)
        {
            feeds = [.. responseFeeds.Values, AllResponses];
            responseFeeds.Clear();
        }
        foreach (var feed in feeds) await feed.CloseAsync().ConfigureAwait(false);
        await Task.WhenAll(feeds.Select(feed => feed.WaitForClosedDrainAsync(cancellationToken))).ConfigureAwait(false);
    }

    // Background resources.
    internal BackgroundResourceSetSnapshot Background { get; private set; } = new(null, 0, [], []);
    internal ProcessCatalogSnapshot BackgroundCatalog { get; private set; } = new(0, []);
    internal bool BackgroundStarted { get; private set; }
    internal Task? BackgroundStart => backgroundStart?.Task;
    internal IChangeSubscription? CatalogSubscription { get; private set; }

    /// <summary>The first caller gets the completion source and runs the start; every caller awaits the task.</summary>
    internal (TaskCompletionSource? Starting, Task Started) BeginBackgroundStart()
    {
        if (backgroundStart is { } existing) return (null, existing.Task);
        backgroundStart = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        return (backgroundStart, backgroundStart.Task);
    }

    /// <summary>A failed start may be tried again, unless shutdown has begun; a source that may still be open stays kept.</summary>
    internal void FailBackgroundStart(bool cleaned, bool shuttingDown)
    {
        if (cleaned) CatalogSubscription = null;
        if (!shuttingDown) backgroundStart = null;
    }

    internal void KeepCatalogSubscription(IChangeSubscription? subscription) => CatalogSubscription = subscription;

    /// <summary>Takes a catalog snapshot newer than the one held; returns false for an older or equal one.</summary>
    internal bool ObserveCatalog(ProcessCatalogSnapshot snapshot)
    {
        if (catalogSeen && snapshot.Revision <= BackgroundCatalog.Revision) return false;
        catalogSeen = true;
        BackgroundCatalog = snapshot;
        return true;
    }

    internal void StartBackground(BackgroundResourceSetSnapshot resources)
    {
        Background = resources with { Revision = Math.Max(resources.Revision, Background.Revision) };
        BackgroundStarted = true;
    }

    /// <summary>Takes the new resources and returns one notice a resource that was added, changed or removed.</summary>
    internal List<BackgroundNotice> PublishBackground(BackgroundResourceSetSnapshot resources)
    {
        var before = Background.Resources.ToDictionary(resource => resource.Key);
        var after = resources.Resources.ToDictionary(resource => resource.Key);
        List<(BackgroundResourceChange Kind, BackgroundResourceSnapshot Before, BackgroundResourceSnapshot After)> changes = [];
        foreach (var resource in resources.Resources)
        {
            if (!before.TryGetValue(resource.Key, out var old)) changes.Add((BackgroundResourceChange.Added, resource, resource));
            else if (old != resource) changes.Add((BackgroundResourceChange.Updated, old, resource));
        }
        foreach (var old in Background.Resources)
            if (!after.ContainsKey(old.Key)) changes.Add((BackgroundResourceChange.Removed, old, old));
        var coverage = !resources.Coverage.SequenceEqual(Background.Coverage);
        if (changes.Count == 0 && !coverage) return [];
        Background = resources with { Revision = Background.Revision + 1 };
        var published = Background;
        return [.. changes.Select(change => new BackgroundNotice(
            new BackgroundResourceChanged(published.Revision, change.Kind, change.After.Key, published), change.Before, change.After))];
    }

    internal void RaiseBackground(object sender, IReadOnlyList<BackgroundNotice> notices)
    {
        foreach (var notice in notices) BackgroundChanged?.Invoke(sender, notice);
    }

    // Leases on background views, disposed at shutdown.
    internal void AddLease(IAsyncDisposable lease) { lock (gate) leases.Add(lease); }
    internal void RemoveLease(IAsyncDisposable lease) { lock (gate) leases.Remove(lease); }
    internal IAsyncDisposable[] Leases() { lock (gate) return [.. leases]; }

    // Publishers and the sources they retain.
    internal BackgroundEventOwner RegisterPublisher<T>(IAsyncDisposable owner, ChangeFeed<T> feed)
    {
        var publisher = new BackgroundEventOwner(owner, feed.CloseAsync, feed.WaitForClosedDrainAsync, feed.ThrowIfDrainReentrant);
        lock (gate) publishers.Add(publisher);
        return publisher;
    }

    internal IChangeSubscription RegisterSource(IChangeSubscription source)
    {
        lock (gate) sources.Add(source);
        return source;
    }

    internal async Task CloseSourceAsync(IChangeSubscription? source)
    {
        if (source is null) return;
        lock (gate) sources.Remove(source);
        await source.DisposeAsync().ConfigureAwait(false);
        await source.WaitForClosedDrainAsync().ConfigureAwait(false);
    }

    /// <summary>Closes a publisher's sources, then its feed; its drain is kept for the final wait.</summary>
    internal async Task ClosePublisherAsync<T>(BackgroundEventOwner retirement, ChangeFeed<T> feed, params IChangeSubscription[] retained)
    {
        foreach (var source in retained) await CloseSourceAsync(source).ConfigureAwait(false);
        await feed.CloseAsync().ConfigureAwait(false);
        lock (gate)
        {
            publishers.Remove(retirement);
            drains.Add(feed.WaitForClosedDrainAsync());
        }
    }

    internal bool PublishersClosed { get; private set; }

    /// <summary>Closes the manager's own feeds and every publisher still open.</summary>
    internal async Task ClosePublishersAsync()
    {
        BackgroundEventOwner[] open;
        ChangeFeed<PluginResponse>[] responses;
        lock (gate)
        {
            open = [.. publishers];
            responses = [.. responseFeeds.Values];
        }
        foreach (var publisher in open) await publisher.Owner.DisposeAsync().ConfigureAwait(false);
        await Changes.CloseAsync().ConfigureAwait(false);
        await ProjectChanges.CloseAsync().ConfigureAwait(false);
        await SessionChanges.CloseAsync().ConfigureAwait(false);
        await SelectionChanges.CloseAsync().ConfigureAwait(false);
        await WorkerChanges.CloseAsync().ConfigureAwait(false);
        await AllResponses.CloseAsync().ConfigureAwait(false);
        foreach (var feed in responses) await feed.CloseAsync().ConfigureAwait(false);
        PublishersClosed = true;
    }

    // Native resource bridges and the runtimes that are retiring.
    internal void KeepNativeResourceSubscription(NativeSession session, IChangeSubscription bridge)
    {
        lock (gate) nativeResources[session] = bridge;
    }

    internal IChangeSubscription? TakeNativeResourceSubscription(NativeSession session)
    {
        lock (gate) return nativeResources.Remove(session, out var bridge) ? bridge : null;
    }

    internal void OwnRuntimeRetirement(NativeSession session) { lock (gate) retiring.Add(session); }
    internal NativeSession[] RetiringRuntimes() { lock (gate) return [.. retiring]; }

    /// <summary>Waits, in the background, for a closed runtime's change feeds to drain, then lets it go.</summary>
    internal Task StartRuntimeRetirementDrain(NativeSession session)
    {
        var drain = session.WaitForClosedChangeDrainAsync().ContinueWith(_ =>
        {
            lock (gate) retiring.Remove(session);
        }, TaskScheduler.Default);
        lock (gate) drains.Add(drain);
        return drain;
    }

    internal void ThrowIfDrainReentrant(IReadOnlyList<NativeSession> owned)
    {
        Changes.ThrowIfDrainReentrant();
        ProjectChanges.ThrowIfDrainReentrant();
        SessionChanges.ThrowIfDrainReentrant();
        SelectionChanges.ThrowIfDrainReentrant();
        WorkerChanges.ThrowIfDrainReentrant();
        AllResponses.ThrowIfDrainReentrant();
        foreach (var session in owned) session.ThrowIfChangeDrainReentrant();
        BackgroundEventOwner[] open;
        lock (gate) open = [.. publishers];
        foreach (var publisher in open) publisher.ThrowIfReentrant();
    }

    /// <summary>The final wait after the publishers closed: every feed, owned runtime, background command and retirement.</summary>
    internal Task WaitForClosedDrainAsync(IReadOnlyList<NativeSession> owned, IReadOnlyList<Task> background,
        CancellationToken cancellationToken)
    {
        Task[] retired;
        lock (gate) retired = [.. drains, .. publishers.Select(publisher => publisher.Drain(cancellationToken))];
        return Task.WhenAll([
            Changes.WaitForClosedDrainAsync(cancellationToken),
            ProjectChanges.WaitForClosedDrainAsync(cancellationToken),
            SessionChanges.WaitForClosedDrainAsync(cancellationToken),
            SelectionChanges.WaitForClosedDrainAsync(cancellationToken),
            WorkerChanges.WaitForClosedDrainAsync(cancellationToken),
            AllResponses.WaitForClosedDrainAsync(cancellationToken),
            .. owned.Select(session => session.WaitForClosedChangeDrainAsync(cancellationToken)),
            .. background,
            .. retired,
        ]).WaitAsync(cancellationToken);
    }

    /// <summary>Views of one kind by id, in their published order.</summary>
    private sealed class ViewSet<T> where T : class
    {
        internal List<ManagedView<T>> Order { get; private set; } = [];
        internal Dictionary<Guid, ManagedView<T>> ById { get; private set; } = [];

        /// <summary>
        /// A view that is equivalent to its new snapshot is repaired in place without an event; a
        /// changed one takes the new snapshot, a new id makes a view and a missing id is removed.
        /// </summary>
        internal ViewChanges<T> Reconcile(IEnumerable<(Guid Id, T Snapshot)> current, Func<T, T, bool> areEquivalent,
            Func<T, T> repair, Action<Guid> removed)
        {
            List<(T View, bool Created)> changed = [];
            List<T> gone = [];
            Dictionary<Guid, ManagedView<T>> next = [];
            List<ManagedView<T>> order = [];
            foreach (var (id, snapshot) in current)
            {
                if (next.ContainsKey(id)) continue;
                if (ById.TryGetValue(id, out var view))
                {
                    if (areEquivalent(view.Current, snapshot)) view.SetCurrent(repair(view.Current));
                    else
                    {
                        view.SetCurrent(snapshot);
                        changed.Add((snapshot, false));
                    }
                }
                else
                {
                    view = new ManagedView<T>(snapshot);
                    changed.Add((snapshot, true));
                }
                next[id] = view;
                order.Add(view);
            }
            foreach (var (id, view) in ById)
                if (!next.ContainsKey(id))
                {
                    gone.Add(view.Current);
                    removed(id);
                }
            ById = next;
            Order = order;
            return new ViewChanges<T>(changed, gone);
        }
    }
}
