using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Keeps the sessions plugin's published view consistent with its state: it subscribes to the manager's
/// changes and relays and publishes them through the publisher.
/// <para/>Change notification is coalesced and asynchronous: one publisher task republishes until the state
/// settles, and publishing never runs inside the notifier. Only open conversations changed since the
/// last publication are captured.
/// <para/>Locking: <c>gate</c> is taken around the shared fields and is never held across an await.</summary>
public sealed class SessionsPublication(SessionManager sessions, ISessionsPublisher publisher) : IAsyncDisposable
{
    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly SemaphoreSlim publishing = new(1, 1);
    private IAsyncDisposable? subscription;
    private IPluginRegistration[] relays = Array.Empty<IPluginRegistration>();
    private HashSet<Guid> published = [];
    private long revision;
    private byte[]? publishedNavigation;
    private Task pumping = Task.CompletedTask;
    private bool running;
    private bool pending;
    private int disposed;
    private Task? started;

    /// <summary>Publishes the complete current state and subscribes to changes. Repeated calls return the
    /// first call's operation.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        lock (gate)
        {
            // Keeps the first call's task, including its cancellation token and any failure; later
            // calls never retry.
            return started ??= StartOnceAsync(cancellationToken);
        }
    }

    private async Task StartOnceAsync(CancellationToken cancellationToken)
    {
        var subscription = await sessions.SubscribeChangesAsync(OnChangedAsync).ConfigureAwait(false);
        var relays = new[]
        {
            await sessions.SubscribeProjectsAsync(Relay<ProjectChanged>(publisher.ProjectChanged)).ConfigureAwait(false),
            await sessions.SubscribeSessionsAsync(Relay<SessionChanged>(publisher.SessionChanged)).ConfigureAwait(false),
            await sessions.SubscribeSelectionAsync(Relay<SessionSelection>(publisher.SelectionChanged)).ConfigureAwait(false),
            await sessions.SubscribeAllResponsesAsync(Relay<PluginResponse>(publisher.ResponseReceived)).ConfigureAwait(false),
            await sessions.SubscribeWorkersAsync(Relay<BackgroundWorkerEvent>(publisher.WorkerChanged)).ConfigureAwait(false),
        };

        // The full state is published before the subscriptions are stored, so disposal during
        // startup finds nothing stored yet and throws here.
        await publishing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await PublishAsync(cancellationToken).ConfigureAwait(false); }
        finally { publishing.Release(); }
        lock (gate)
        {
            // If disposal already ran, the subscriptions just taken are not stored.
            ObjectDisposedException.ThrowIf(disposed != 0, this);
            this.subscription = subscription;
            this.relays = relays;
        }
    }

    /// <summary>Publishes that the service finished starting; the complete state must have been published.</summary>
    public void PublishServing()
    {
        Task? earlier;
        lock (gate) earlier = started ?? throw new InvalidOperationException(
            "The complete state has not been published.");

        // Serving can only be published after startup finished successfully; a running or failed
        // start throws.
        if (!earlier.IsCompletedSuccessfully)
            throw new InvalidOperationException("The complete state has not been published.");
        publisher.PublishServing();
    }

    /// <summary>Publishes whether the service's user role is available.</summary>
    public void PublishAvailability(bool available) => publisher.PublishAvailability(available);

    /// <summary>Awaits the state to settle: waits until no publication pass is running.</summary>
    internal async Task IdleAsync()
    {
        while (true)
        {
            Task pass;
            lock (gate)
            {
                // Each loop awaits the current pass and rechecks, because a pending change can
                // start a new pumping task after that pass ends.
                if (!running) return;
                pass = pumping;
            }
            await pass.ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes; concurrent or repeated calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;

        // Subscriptions are dropped first so no new pass is scheduled, then the running pass is
        // cancelled and awaited before the token source is disposed.
        if (subscription is { } entry) await entry.DisposeAsync().ConfigureAwait(false);
        foreach (var relay in relays) await relay.DisposeAsync().ConfigureAwait(false);

        await lifetime.CancelAsync().ConfigureAwait(false);
        Task pass;
        lock (gate) pass = pumping;
        try { await pass.ConfigureAwait(false); } catch (OperationCanceledException) { }
        lifetime.Dispose();
    }

    private static Func<T, CancellationToken, ValueTask> Relay<T>(Action<T> publish) =>
        (value, _) => { publish(value); return ValueTask.CompletedTask; };

    private ValueTask OnChangedAsync(CancellationToken cancellationToken)
    {
        Schedule();
        return ValueTask.CompletedTask;
    }

    /// <summary>One publisher task drains all changes: a change during a pass sets pending and the pass republishes
    /// until quiet, so notification never publishes reentrantly and never runs concurrently with itself. The pass
    /// runs on the thread pool.</summary>
    private void Schedule()
    {
        lock (gate)
        {
            // A pass already running absorbs this change, so a burst of notifications merges into
            // at most one extra pass.
            if (running) { pending = true; return; }
            running = true;
            // Publishing runs on the thread pool, never inside the notifier's callback, so a
            // publisher cannot reenter the manager's notification.
            pumping = Task.Run(PumpAsync);
        }
    }

    private async Task PumpAsync()
    {
        while (true)
        {
            // Pending is cleared before publishing, so any change noticed after this point
            // triggers one more pass.
            lock (gate) pending = false;
            try
            {
                await publishing.WaitAsync(lifetime.Token).ConfigureAwait(false);
                try { await PublishAsync(lifetime.Token).ConfigureAwait(false); }
                finally { publishing.Release(); }
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException
                                              && lifetime.IsCancellationRequested)
            {
                // Disposal cancelled the pass.
            }
            catch (Exception exception) { Serilog.Log.Warning(exception, "Publishing the sessions view failed"); }

            lock (gate)
            {
                // A change that arrived during the pass sets pending, so the loop runs another
                // full pass; cancellation stops it even with changes left.
                if (pending && !lifetime.IsCancellationRequested) continue;
                running = false;
                return;
            }
        }
    }

    private async Task PublishAsync(CancellationToken cancellationToken)
    {
        long snapshotRevision;
        Guid[] retired;
        HashSet<Guid> previous;
        lock (gate)
        {
            snapshotRevision = revision;
            previous = published;
        }

        var (baseRevision, changed) = sessions.ConversationChangesSince(snapshotRevision);
        var navigation = CaptureNavigation();
        var current = new HashSet<Guid>();
        var conversations = new List<ConversationSnapshot>();
        foreach (var session in sessions.Open)
        {
            // A session reported as unchanged is kept without recapturing only if it was published
            // before; a null change set means every session is recaptured.
            if (changed is not null && !changed.Contains(session.Id) && previous.Contains(session.Id))
            {
                current.Add(session.Id);
                continue;
            }

            var (conversation, retain) = await CaptureConversationAsync(session, cancellationToken).ConfigureAwait(false);
            if (conversation is not null)
            {
                current.Add(conversation.Id);
                conversations.Add(conversation);
            }
            else if (retain && previous.Contains(session.Id))
            {
                current.Add(session.Id);
            }
        }
        // Anything published before that is no longer open or capturable is retired, e.g.
        // published {A,B} and current {A} retires B.
        retired = [.. previous.Except(current)];
        // The new set and revision are stored before publishing, so the next pass diffs against
        // this snapshot even if a publish call throws.
        lock (gate)
        {
            published = current;
            revision = baseRevision;
        }

        foreach (var conversation in conversations) publisher.PublishConversation(conversation);
        foreach (var id in retired) publisher.RemoveConversation(id);

        // Navigation is republished only when it changed or conversations were retired.
        var serializedNavigation = Serialize(navigation);
        // Navigation is compared by its serialized bytes; retiring a conversation forces a
        // republish even when the bytes match.
        if (retired.Length == 0 && publishedNavigation is { } previousNavigation
            && previousNavigation.AsSpan().SequenceEqual(serializedNavigation)) return;

        publishedNavigation = serializedNavigation;
        publisher.PublishNavigation(navigation);
    }

    private static byte[] Serialize(SessionsNavigation navigation) =>
        System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(navigation, SessionsJson.Default.SessionsNavigation);

    private SessionsNavigation CaptureNavigation()
    {
        var projects = sessions.Projects.Select(project =>
        {
            var entries = sessions.EntriesFor(project).ToArray();
            SessionRowView[] RowsOf(ConversationKind kind) =>
                [.. entries
                    .Where(entry => entry.Snapshot?.Kind == kind)
                    .Select(entry => new SessionRowView(entry.Key, project.Id, entry.Title, entry.IsOpen,
                        entry.Snapshot, sessions.AttentionFor(entry.Key)) {
                            ParentId = entry.Stored?.Worker?.OriginatingSessionId,
                            SourceSessionId = entry.Stored?.SourceSessionId,
                        })];

            var active = RowsOf(ConversationKind.Session);

            // Archived rows are never open, so they carry no snapshot and quiet attention.
            IReadOnlyList<SessionRowView> archived = [.. sessions.ArchivedFor(project)
                .Select(entry => new SessionRowView(entry.Key, project.Id, entry.Title, IsOpen: false, Snapshot: null,
                    new SessionAttention(OpenQuestion: false, HasUnread: false, Busy: false))
                {
                    SourceSessionId = entry.Stored?.SourceSessionId,
                })];

            // Workers and the project conversation reuse the row shape: both are sessions, located by their own kind.
            var workers = RowsOf(ConversationKind.Worker);
            // A project has at most one project conversation; if several rows match, the first is
            // used, and with none the conversation is null.
            var conversation = RowsOf(ConversationKind.Project).FirstOrDefault();

            return new ProjectRoster(project, active, archived, sessions.ProjectAttention(project.Id),
                sessions.IsWorking(project)) { Conversation = conversation, Workers = workers };
        }).ToArray();

        // Store error and rules notice are looked up only when a session is selected; otherwise
        // both are null.
        var selected = sessions.SelectedSessionView?.Current;
        return new SessionsNavigation(projects, selected?.ProjectId, selected?.Id,
            selected is null ? null : sessions.StoreErrorFor(selected.Id),
            selected is null ? null : sessions.RulesNoticeFor(selected.Id))
        {
            WorkStop = sessions.CurrentWorkStop,
            OpeningSessionId = sessions.OpeningSessionId,
            DataStorePaused = sessions.DataStorePaused,
        };
    }

    /// <summary>Captures one session's view snapshot with its prompts still waiting (Pending, the state both stores
    /// write for a waiting prompt); a failed waiting-prompt lookup yields none. The bool is whether a session that
    /// resists capture should keep its previously published entry.</summary>
    private async Task<(ConversationSnapshot? Snapshot, bool Retain)> CaptureConversationAsync(IAgentSession session, CancellationToken cancellationToken)
    {
        var view = sessions.SessionView(session.Id)?.Current;
        // A session with no view is neither published nor retained, so a previously published
        // entry for it is retired.
        if (view is null) return (null, false);
        IReadOnlyList<WaitingPrompt> recovery;
        try
        {
            recovery = (await sessions.ReadWaitingPromptsAsync(session.Id, cancellationToken).ConfigureAwait(false))
                // The queue as last observed (the view's copy follows it only on the next view reconcile, which
                // recaptures nothing), so a prompt queued while nothing else changes shows.
                .Where(prompt => (sessions.ObservedQueue(session.Id) ?? view.Queue).Items.Any(item => item.PromptId == prompt.PromptId
                    && item.State == Taldenix.Agent.Sdk.PromptState.Pending))
                .ToList();
        }
        catch (Exception error) when (error is KeyNotFoundException or InvalidOperationException)
        {
            recovery = [];
        }
        catch (IOException error)
        {
            // The previously published conversation stays; a later read may recover.
            Serilog.Log.Warning(error, "Reading session {SessionId} for the sessions view failed; its published entry stays", session.Id);
            return (null, true);
        }

        var transcript = session.CaptureTranscript();
        return (new ConversationSnapshot(view, session.Status, session.ErrorMessage,
            transcript.Busy, transcript.Messages,
            transcript.Streaming, transcript.Reasoning, transcript.Progress, session.Stats,
            session.Mode, session.AllowRuntimeBackgroundWork, session.Models, session.Model, Inference.InferenceMirror.ToSdk(session.ThinkingLevel), Inference.InferenceMirror.ToSdk(session.ServiceTier),
            sessions.CanSteer(session.Id), sessions.CanSteerAttachments(session.Id),
            sessions.ProjectOf(session)?.Directories ?? Array.Empty<string>(),
            sessions.GrantsFor(session), [.. recovery], sessions.BranchOf(session.Workspace),
            transcript.MessageOffset, transcript.MessageOffset > 0)
        {
            ActiveResponseId = transcript.ActiveResponseId,
            ListingConnections = session.ListingConnections,
            HistoryStart = sessions.HistoryStartOf(session.Id)
        }, false);
    }
}
