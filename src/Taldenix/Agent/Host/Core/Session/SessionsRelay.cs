/*
 * Holds the latest navigation and conversation snapshots under one lock and announces changes
 * through three change signals, while forwarding project, session, selection, worker and response
 * events through change feeds. Setters update the guarded fields inside the lock and send signals
 * only after leaving it. Response events go to a per-session feed, created on first subscription,
 * and to one feed for all sessions; a removed session's feed is retired and closed. Shutdown
 * closes every feed once and then waits for each to drain. The file also holds the store's
 * deletion and fork checks, its options, and the exception raised when the store is already in
 * use.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Plugins;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// The Core's single in-process Sessions relay.
/// Plugins receive views of this relay; Core is the publisher.
/// </summary>
public sealed class SessionsRelay : ISessionsView, ISessionsPublisher, ISessionEvents
{
    /// <summary>
    /// Guards available, closingEvents, navigation, conversations and both response-feed
    /// collections; every read or write of them takes this lock.
    /// </summary>
    private readonly object gate = new();
    private readonly ChangeSignal navigationSignal = new("SessionsRelay.Navigation", null);
    private readonly ChangeSignal conversationSignal = new("SessionsRelay.Conversation", null);
    private readonly ChangeSignal completeSignal = new("SessionsRelay.Complete", null);
    private bool available;
    private bool closingEvents;
    private SessionsNavigation navigation = SessionsNavigation.Empty;
    /// <summary>
    /// Immutable, so each reader gets a consistent map and writers only swap the reference under
    /// the gate.
    /// </summary>
    private ImmutableDictionary<Guid, ConversationSnapshot> conversations = ImmutableDictionary<Guid, ConversationSnapshot>.Empty;
    private readonly ChangeFeed<ProjectChanged> projectChanges = new("Projects.Changed", "SessionsRelay", Log.Logger);
    private readonly ChangeFeed<SessionChanged> sessionChanges = new("Sessions.Changed", "SessionsRelay", Log.Logger);
    private readonly ChangeFeed<SessionSelection> selectionChanges = new("Selection.Changed", "SessionsRelay", Log.Logger);
    private readonly ChangeFeed<BackgroundWorkerEvent> workerChanges = new("Workers.Changed", "SessionsRelay", Log.Logger);
    private readonly ChangeFeed<PluginResponse> allResponses = new("Sessions.ResponseReceived", "SessionsRelay", Log.Logger);
    /// <summary>
    /// Keyed by session id and filled only by SubscribeResponsesAsync, so a session that nobody
    /// subscribed to has no entry here.
    /// </summary>
    private readonly Dictionary<Guid, ChangeFeed<PluginResponse>> responseFeeds = new();
    /// <summary>
    /// Retired feeds stay listed so that CloseEventsAsync and ThrowIfEventDrainReentrant still
    /// include feeds that were closed when their session was removed.
    /// </summary>
    private readonly List<ChangeFeed<PluginResponse>> retiredResponseFeeds = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps waiters' continuations from running inline on the
    /// thread that calls TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource eventsClosed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Creates the relay and its change notifiers.</summary>
    public SessionsRelay()
    {
        // Each notifier exposes only subscription to its signal, so holders of the view can listen
        // but cannot send.
        NavigationChanges = new Notifier(navigationSignal);
        ConversationChanges = new Notifier(conversationSignal);
        CompleteStates = new Notifier(completeSignal);
    }

    /// <inheritdoc />
    public bool IsAvailable
    {
        get
        {
            lock (gate) return available;
        }
    }

    /// <summary>Gets the current navigation.</summary>
    public SessionsNavigation Navigation
    {
        get
        {
            lock (gate) return navigation;
        }
    }

    /// <summary>Gets the selected conversation, if it is known.</summary>
    public ConversationSnapshot? Selected
    {
        get
        {
            lock (gate)
            {
                // Yields null both when nothing is selected and when the selected id has no
                // published conversation yet.
                return navigation.SelectedSessionId is { } sessionId
                    ? conversations.GetValueOrDefault(sessionId)
                    : null;
            }
        }
    }

    /// <summary>Fires when navigation or availability changes.</summary>
    public IChangeNotifier NavigationChanges { get; }

    /// <summary>Fires when the selected conversation changes.</summary>
    public IChangeNotifier ConversationChanges { get; }

    /// <summary>Fires only for the coalesced transition of all displayed row states.</summary>
    public IChangeNotifier CompleteStates { get; }

    /// <summary>Gets a published conversation by session identity.</summary>
    /// <param name="sessionId">The session identity.</param>
    public ConversationSnapshot? Conversation(Guid sessionId)
    {
        lock (gate) return conversations.GetValueOrDefault(sessionId);
    }

    /// <summary>Publishes a new navigation state.</summary>
    /// <param name="navigation">The new navigation.</param>
    public void PublishNavigation(SessionsNavigation navigation)
    {
        ArgumentNullException.ThrowIfNull(navigation);
        bool selectionChanged;
        lock (gate)
        {
            // Compared before the overwrite: moving the selection from session A to B sets this to
            // true, while republishing with A still selected leaves it false and only the
            // navigation signal fires.
            selectionChanged = this.navigation.SelectedSessionId != navigation.SelectedSessionId;
            this.navigation = navigation;
        }
        // Both signals are sent after the lock is released, with navigation always announced
        // before conversation.
        navigationSignal.Send();
        if (selectionChanged) conversationSignal.Send();
    }

    /// <summary>Publishes one conversation snapshot.</summary>
    /// <param name="conversation">The conversation.</param>
    public void PublishConversation(ConversationSnapshot conversation)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        bool selected;
        lock (gate)
        {
            // SetItem replaces any earlier snapshot with the same Id, so republishing is an update
            // rather than a duplicate.
            conversations = conversations.SetItem(conversation.Id, conversation);
            selected = navigation.SelectedSessionId == conversation.Id;
        }
        // Snapshots of sessions that are not selected are stored without any signal.
        if (selected) conversationSignal.Send();
    }

    /// <summary>Removes one published conversation.</summary>
    /// <param name="sessionId">The session identity.</param>
    public void RemoveConversation(Guid sessionId)
    {
        bool selected;
        lock (gate)
        {
            // An id that was never published returns early, so no signal is sent for it.
            if (!conversations.ContainsKey(sessionId)) return;
            conversations = conversations.Remove(sessionId);
            selected = navigation.SelectedSessionId == sessionId;
        }
        if (selected) conversationSignal.Send();
    }

    /// <param name="navigation">The current navigation, preserved after detached reads.</param>
    /// <param name="conversations">The displayed and hydration-resolved conversations.</param>
    public void PublishComplete(
        SessionsNavigation navigation,
        IReadOnlyList<ConversationSnapshot> conversations)
    {
        ArgumentNullException.ThrowIfNull(navigation);
        ArgumentNullException.ThrowIfNull(conversations);
        lock (gate)
        {
            this.navigation = navigation;
            // Replaces the whole map, so conversations missing from the list are dropped;
            // ToImmutableDictionary throws ArgumentException if two snapshots share an Id.
            this.conversations = conversations.ToImmutableDictionary(conversation => conversation.Id);
            // Sets availability directly and always sends both signals below, unlike
            // PublishAvailability, which signals only on a real change.
            available = true;
        }
        navigationSignal.Send();
        conversationSignal.Send();
    }

    /// <summary>Publishes only the row-state transition after its messages are already visible.</summary>
    public void PublishServing()
    {
        // Changes no state; it only wakes CompleteStates subscribers.
        completeSignal.Send();
    }

    /// <summary>Publishes session-store availability as one edge.</summary>
    /// <param name="available">Whether reads and mutation are usable.</param>
    public void PublishAvailability(bool available)
    {
        lock (gate)
        {
            // Edge-triggered: publishing the value already held returns without a signal, so
            // repeated false reports fire once.
            if (this.available == available) return;
            this.available = available;
        }
        navigationSignal.Send();
    }

    /// <inheritdoc />
    public async ValueTask<IPluginRegistration> SubscribeProjectsAsync(
        Func<ProjectChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        await projectChanges.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    public async ValueTask<IPluginRegistration> SubscribeSessionsAsync(
        Func<SessionChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        await sessionChanges.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    public async ValueTask<IPluginRegistration> SubscribeSelectionAsync(
        Func<SessionSelection, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        await selectionChanges.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    public async ValueTask<IPluginRegistration> SubscribeWorkersAsync(
        Func<BackgroundWorkerEvent, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        await workerChanges.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    public async ValueTask<IPluginRegistration> SubscribeResponsesAsync(
        Guid sessionId,
        Func<PluginResponse, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        // Validation order: null callback, then cancellation, then under the gate the closed check
        // and the empty id check.
        ArgumentNullException.ThrowIfNull(callback);
        cancellationToken.ThrowIfCancellationRequested();
        ChangeFeed<PluginResponse>? feed;
        lock (gate)
        {
            // Checked under the same lock that CloseEventsAsync uses to snapshot the feeds, so no
            // feed can be added after that snapshot is taken.
            ObjectDisposedException.ThrowIf(closingEvents, this);
            if (sessionId == Guid.Empty)
                throw new ArgumentException("A session identity cannot be empty.", nameof(sessionId));
            // One feed per session; later subscribers to the same session share the feed created
            // here.
            if (!responseFeeds.TryGetValue(sessionId, out feed))
            {
                responseFeeds.Add(sessionId, feed = new ChangeFeed<PluginResponse>("Session.ResponseReceived", "SessionsRelay", Log.Logger));
            }
        }
        // Subscription happens outside the lock, and each callback receives the result of
        // PluginResponseDispatcher.Capture rather than the raw response.
        return await feed.SubscribeAsync(
            (response, token) => callback(PluginResponseDispatcher.Capture(response), token),
            cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<IPluginRegistration> SubscribeAllResponsesAsync(
        Func<PluginResponse, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        // Wraps the callback the same way as per-session subscriptions, via
        // PluginResponseDispatcher.Capture.
        ArgumentNullException.ThrowIfNull(callback);
        return await allResponses.SubscribeAsync(
            (response, token) => callback(PluginResponseDispatcher.Capture(response), token),
            cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public void ProjectChanged(ProjectChanged change)
    {
        // The send task is discarded, so the caller returns without waiting for subscribers.
        _ = projectChanges.SendAsync(change, null);
    }

    /// <inheritdoc />
    public void SessionChanged(SessionChanged change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // A removed session's response feed is retired before the removal event is queued.
        if (change.Kind == RosterChangeKind.Removed) RetireResponseFeed(change.Session.Id);
        _ = sessionChanges.SendAsync(change, null);
    }

    /// <inheritdoc />
    public void SelectionChanged(SessionSelection selection)
    {
        _ = selectionChanges.SendAsync(selection, null);
    }

    /// <inheritdoc />
    public void WorkerChanged(BackgroundWorkerEvent change)
    {
        _ = workerChanges.SendAsync(change, null);
    }

    /// <inheritdoc />
    public void ResponseReceived(PluginResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        ChangeFeed<PluginResponse>? feed;
        lock (gate)
        {
            // The lookup is done under the gate and the send outside it; a response for a session
            // without a feed reaches only the all-responses feed.
            feed = responseFeeds.GetValueOrDefault(response.SessionId);
        }
        // The per-session feed is sent to first, then the all-responses feed, both with the
        // session id as the second argument.
        if (feed is not null) _ = feed.SendAsync(response, response.SessionId);
        _ = allResponses.SendAsync(response, response.SessionId);
    }

    private void RetireResponseFeed(Guid sessionId)
    {
        ChangeFeed<PluginResponse>? feed;
        lock (gate)
        {
            // Returns for a session with no feed, so retiring the same session twice does nothing
            // the second time.
            if (!responseFeeds.Remove(sessionId, out feed)) return;
            retiredResponseFeeds.Add(feed);
        }
        // Closing is started but not awaited; the feed stays in retiredResponseFeeds so shutdown
        // can wait on its drain.
        _ = feed.CloseAsync().AsTask();
    }

    /// <summary>
    /// Copies active and retired response feeds under the gate, then runs each feed's reentrancy
    /// check outside it.
    /// </summary>
    internal void ThrowIfEventDrainReentrant()
    {
        ChangeFeed<PluginResponse>[] responses;
        lock (gate)
        {
            responses = [.. responseFeeds.Values, .. retiredResponseFeeds];
        }
        projectChanges.ThrowIfDrainReentrant();
        sessionChanges.ThrowIfDrainReentrant();
        selectionChanges.ThrowIfDrainReentrant();
        workerChanges.ThrowIfDrainReentrant();
        allResponses.ThrowIfDrainReentrant();
        foreach (var response in responses) response.ThrowIfDrainReentrant();
    }

    /// <summary>
    /// Safe to call more than once: only the first call closes the feeds, and every call waits for
    /// the drains.
    /// </summary>
    internal async Task CloseEventsAsync(CancellationToken cancellationToken = default)
    {
        ChangeFeed<PluginResponse>[] responses;
        bool first;
        lock (gate)
        {
            // The first caller flips closingEvents, which also makes later SubscribeResponsesAsync
            // calls throw.
            first = !closingEvents;
            closingEvents = true;
            responses = [.. responseFeeds.Values, .. retiredResponseFeeds];
        }
        if (first)
        {
            try
            {
                List<Task> closing =
                [
                    projectChanges.CloseAsync().AsTask(),
                    sessionChanges.CloseAsync().AsTask(),
                    selectionChanges.CloseAsync().AsTask(),
                    workerChanges.CloseAsync().AsTask(),
                    allResponses.CloseAsync().AsTask(),
                ];
                closing.AddRange(responses.Select(response => response.CloseAsync().AsTask()));
                await Task.WhenAll(closing).ConfigureAwait(false);
            }
            finally
            {
                // Set in finally so concurrent callers waiting on eventsClosed are released even
                // if a close fails; the failure itself surfaces only to the first caller through
                // WhenAll.
                eventsClosed.TrySetResult();
            }
        }
        // Cancellation here ends only this caller's wait, not the closing already started.
        await eventsClosed.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Runs before waiting on drains, so that wait cannot start from inside a feed's own drain.
        ThrowIfEventDrainReentrant();
        List<Task> drains =
        [
            projectChanges.WaitForClosedDrainAsync(cancellationToken),
            sessionChanges.WaitForClosedDrainAsync(cancellationToken),
            selectionChanges.WaitForClosedDrainAsync(cancellationToken),
            workerChanges.WaitForClosedDrainAsync(cancellationToken),
            allResponses.WaitForClosedDrainAsync(cancellationToken),
        ];
        // Uses the feed snapshot taken under the gate at the top of this call.
        drains.AddRange(responses.Select(response => response.WaitForClosedDrainAsync(cancellationToken)));
        await Task.WhenAll(drains).ConfigureAwait(false);
    }

    /// <summary>
    /// Adapts a ChangeSignal to IChangeNotifier by forwarding SubscribeChangesAsync to the signal's
    /// SubscribeAsync.
    /// </summary>
    private sealed class Notifier(ChangeSignal signal) : IChangeNotifier
    {
        public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
            Func<CancellationToken, ValueTask> callback,
            CancellationToken cancellationToken = default) =>
            signal.SubscribeAsync(callback, cancellationToken);
    }
}

/// <summary>Shared Session store invariants.</summary>
public static class SessionStoreChecks
{
    /// <summary>Enforces that deleting a session cannot remove the shared worker session.</summary>
    /// <param name="kind">The conversation role.</param>
    public static void RequireSessionDeletion(ConversationKind kind)
    {
        // Only the Worker kind is rejected; every other conversation kind may be deleted.
        if (kind == ConversationKind.Worker)
        {
            throw new InvalidOperationException("Delete the project to remove its Project sessions.");
        }
    }

    /// <summary>Enforces that callers cannot fork a background worker session.</summary>
    /// <param name="kind">The source role.</param>
    public static void RequireSessionFork(ConversationKind kind)
    {
        // As with deletion, only Worker sources are refused; any other kind passes without effect.
        if (kind == ConversationKind.Worker) throw new InvalidOperationException("Background worker sessions cannot be forked.");
    }
}

/// <summary>Session durability options read before opening the store.</summary>
public sealed class SessionStoreOptions
{
    /// <summary>Gets or sets the store location.</summary>
    public string Location { get; set; } = string.Empty;

    /// <summary>Gets or sets the database commit durability mode.</summary>
    public SessionDurability Durability { get; set; } = SessionDurability.Safe;

    /// <summary>Gets or sets how long a write waits behind another connection before SQLite times it out.</summary>
    public TimeSpan BusyTimeout { get; set; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// Raised when another instance already owns the Session store.
/// </summary>
/// <param name="storeDirectory">The store's resolved directory, surfaced to operators.</param>
public sealed class SessionStoreInUseException(string storeDirectory)
    : IOException("Taldenix is already using this session store. Close the other instance before opening it here.")
{
    /// <summary>The diagnostic code for this condition.</summary>
    public const string DiagnosticCode = "session-store-in-use";

    /// <summary>Directory containing the locked store.</summary>
    public string StoreDirectory { get; } = storeDirectory;
}
