/*
 * Answers requests that Controllers send over the relay link, and pushes session and prompt
 * updates back to them. Each inbound message is first checked against the contract its Controller
 * declared. It is then dispatched by type, either to a handler in this class or to the first
 * helper whose Handles accepts it, and failures become Error replies carrying a code. Session
 * watches are keyed by Controller and share one response subscription per session; host callbacks
 * only mark sessions dirty, and a 250 ms timer drains those marks and sends each watch its
 * updates. Prompt watchers receive the full prompt state whenever the queue changes, and state
 * shared by these paths is guarded by one lock.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.OAuthBroker.Client;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Serves projects, sessions, transcripts, file transfer and prompts to Controllers over the relay.
/// Every inbound request is checked against <see cref="RemoteContract"/> before it touches the host.
///
/// Watches and prompt watchers live here: when their Controller leaves the relay roster, or a
/// send finds it gone, the Destination releases the watch.
/// </summary>
internal sealed class RemoteDestination(ISessionManager sessions, IPersonSends sends,
    ILiveConversations conversations, IPromptQueue prompts, RemoteFiles files,
    RemoteProjectEditing projectEditing, RemoteSessionControl sessionControl,
    RemoteDiagnosticReads diagnostics, RemoteConfiguration configuration,
    RemoteHostUpdates updates, RemoteServing serving, RemoteLink link,
    System.TimeProvider time, ILogger logger) : IAsyncDisposable
{
    /// <summary>
    /// Prompts whose FeatureId equals this value are left out of the prompt state that StateAsync
    /// builds for Controllers.
    /// </summary>
    internal const string FeatureId = "taldenix.remote";
    /// <summary>
    /// Guards watches, promptWatchers, responseSubscriptions and timer; the changed set is a
    /// concurrent dictionary and is touched without it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keyed by Controller id, so each Controller has at most one watch, and a new SessionWatch
    /// from the same Controller replaces its previous one.
    /// </summary>
    private readonly Dictionary<string, Watch> watches = new(StringComparer.Ordinal);
    private readonly HashSet<string> promptWatchers = new(StringComparer.Ordinal);
    /// <summary>
    /// One host response subscription per watched session, shared by every Controller watching it;
    /// ReleaseUnwatchedAsync disposes an entry once no watch names its session.
    /// </summary>
    private readonly Dictionary<Guid, IPluginRegistration> responseSubscriptions = [];
    /// <summary>
    /// Used as a set of dirty session ids: only the keys matter and the byte value is always 0.
    /// Repeated marks for one session collapse into a single key until the next tick removes it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> changed = [];
    /// <summary>
    /// Lets at most one tick run at a time; a timer callback that finds it taken returns at once,
    /// and DisposeAsync acquires it to wait out a tick in progress.
    /// </summary>
    private readonly SemaphoreSlim ticking = new(1, 1);
    /// <summary>
    /// Its token is passed to request handling and ticks, so cancelling it in DisposeAsync stops
    /// both at their next await.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private IPluginRegistration? sessionChanges;
    private IAsyncDisposable? promptChanges;
    private ITimer? timer;

    internal static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Handed to files.SendAsync with every session send, alongside the upload ids.
    /// </summary>
    internal static readonly TimeSpan SendWorkspaceWait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while watchers are being
    /// added or removed.
    /// </summary>
    internal IReadOnlyList<string> PromptWatchers
    { get { lock (gate) { return [.. promptWatchers]; } } }

    public async ValueTask DisposeAsync()
    {
        // The link events are detached first, so no new request or roster change can add watches
        // after the collections below are cleared.
        link.Received -= OnReceivedAsync;
        link.ClientsChanged -= OnClientsChanged;
        // Cancelling before clearing lets in-flight handlers and a running tick stop at their next
        // await, instead of sending to watches that are being torn down.
        await lifetime.CancelAsync().ConfigureAwait(false);
        IPluginRegistration[] registrations;
        // The registrations are copied out under the lock and disposed after it, because their
        // disposal is awaited and an await cannot happen inside a lock.
        lock (gate) { watches.Clear(); promptWatchers.Clear(); registrations = [.. responseSubscriptions.Values]; responseSubscriptions.Clear(); timer?.Dispose(); timer = null; }
        foreach (var registration in registrations) await registration.DisposeAsync().ConfigureAwait(false);
        if (sessionChanges is not null) await sessionChanges.DisposeAsync().ConfigureAwait(false);
        if (promptChanges is not null) await promptChanges.DisposeAsync().ConfigureAwait(false);
        // Acquiring and immediately releasing the semaphore waits for a tick already running to
        // finish, before lifetime, whose token that tick uses, is disposed.
        await ticking.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        ticking.Release();
        lifetime.Dispose();
    }

    /// <summary>
    /// Both host subscriptions are in place before the link events are attached, so no request is
    /// handled until session and prompt changes are being recorded.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        sessionChanges = await sessions.SubscribeSessionsAsync((change, _) =>
        {
            // The callback only marks the session dirty; the work of sending happens on the next
            // tick, so a burst of changes costs one update per watch.
            changed[change.Session.Id] = 0;
            return ValueTask.CompletedTask;
        }, cancellationToken).ConfigureAwait(false);
        // Each prompt queue change is pushed straight to all current prompt watchers, not deferred
        // to the tick.
        promptChanges = await prompts.SubscribeAsync((queue, token) =>
            new ValueTask(SendPromptsAsync(queue, token)), cancellationToken).ConfigureAwait(false);
        link.Received += OnReceivedAsync;
        link.ClientsChanged += OnClientsChanged;
    }

    /// <summary>
    /// Handles one inbound message end to end, and turns each failure into a single Error reply.
    /// Cancellation during shutdown and RemoteUnavailableException are swallowed.
    /// KeyNotFoundException becomes not_found. ArgumentException, JsonException and
    /// InvalidOperationException become invalid. Any other exception except OutOfMemoryException is
    /// logged and becomes unavailable, with the exception type name included.
    /// </summary>
    private async Task OnReceivedAsync(string from, RemoteMessage message)
    {
        // A message carrying ReplyTo answers something this side sent, so it is not treated as a
        // request here.
        if (message.ReplyTo is not null) return;
        // Captured once so that every step of this request, including the error replies, observes
        // the same shutdown.
        var token = lifetime.Token;
        try
        {
            // The Controller declared its own contract when it connected. A request outside
            // that contract is refused before it reaches the host; events are tolerated.
            if (RemoteContract.Requests.Contains(message.Type) &&
                RemoteContract.RefusalForClient(link.Find(from)?.Contract ?? 0) is { } outdated)
            {
                // A Controller with no recorded contract is checked as contract 0. Only request
                // types are refused this way; events pass through to the switch.
                await FailAsync(from, message, "invalid", outdated, token).ConfigureAwait(false);
                return;
            }
            switch (message.Type)
            {
                case RemoteMessageTypes.ProjectsList:
                {
                    // Archived projects are filtered out here; each remaining project is reduced
                    // to its id, name and session id.
                    var projects = await sessions.ListProjectsAsync(false, token).ConfigureAwait(false);
                    await ReplyAsync(from, message, RemoteMessageTypes.Projects,
                        new RemoteProjects([.. projects.Where(project => !project.Archived)
                            .Select(project => new RemoteProject(project.Id, project.Name, project.SessionId))]), token).ConfigureAwait(false);
                    break;
                }
                case RemoteMessageTypes.SessionsList:
                {
                    var request = message.Read<RemoteSessionsList>();
                    // As with projects, archived sessions are dropped, and each reply entry
                    // carries only id, title and busy flag.
                    var listed = await sessions.ListSessionsAsync(request.ProjectId, false, ConversationKind.Session, token).ConfigureAwait(false);
                    await ReplyAsync(from, message, RemoteMessageTypes.Sessions,
                        new RemoteSessions([.. listed.Where(session => !session.Archived)
                            .Select(session => new RemoteSession(session.Id, session.Title, session.IsBusy))]), token).ConfigureAwait(false);
                    break;
                }
                case RemoteMessageTypes.TranscriptRead:
                    await ReadTranscriptAsync(from, message, token).ConfigureAwait(false);
                    break;
                case RemoteMessageTypes.SessionWatch:
                {
                    var request = message.Read<RemoteSessionWatch>();
                    // The watch is recorded, and its response subscription taken, before Ok is
                    // sent. The first SessionUpdate for it comes later, from the timer.
                    await WatchAsync(from, request, token).ConfigureAwait(false);
                    await ReplyAsync(from, message, RemoteMessageTypes.Ok, RemoteEmpty.Value, token).ConfigureAwait(false);
                    break;
                }
                case RemoteMessageTypes.SessionSend:
                {
                    var send = message.Read<RemoteSessionSend>();
                    // A missing UploadIds list counts as empty, so a send with blank text and no
                    // uploads is refused as invalid.
                    if (string.IsNullOrWhiteSpace(send.Text) && (send.UploadIds ?? []).Count == 0)
                        throw new ArgumentException("A message needs text or files.");
                    // files.SendAsync receives the actual send as a callback taking the placed
                    // files. The id it returns is echoed to the Controller in the Sent reply.
                    var id = await files.SendAsync(from, send.SessionId, send.UploadIds, SendWorkspaceWait,
                        placed => sends.SendAsync(send.SessionId, send.Text ?? "", placed, token), token).ConfigureAwait(false);
                    await ReplyAsync(from, message, RemoteMessageTypes.Sent, new RemoteSent(id), token).ConfigureAwait(false);
                    break;
                }
                case RemoteMessageTypes.AttachmentRules:
                    await ReplyAsync(from, message, RemoteMessageTypes.AttachmentRules, files.Rules, token).ConfigureAwait(false);
                    break;
                case RemoteMessageTypes.FileBegin:
                    // Begin, chunk and end of an upload are each acknowledged with Ok only after
                    // the files call returns. A throw from any of them skips the Ok and goes to
                    // the catch blocks instead.
                    files.Begin(from, message.Read<RemoteFileBegin>());
                    await ReplyAsync(from, message, RemoteMessageTypes.Ok, RemoteEmpty.Value, token).ConfigureAwait(false);
                    break;
                case RemoteMessageTypes.FileChunk:
                    await files.ChunkAsync(from, message.Read<RemoteFileChunk>(), token).ConfigureAwait(false);
                    await ReplyAsync(from, message, RemoteMessageTypes.Ok, RemoteEmpty.Value, token).ConfigureAwait(false);
                    break;
                case RemoteMessageTypes.FileEnd:
                    await files.EndAsync(from, message.Read<RemoteFileEnd>()).ConfigureAwait(false);
                    await ReplyAsync(from, message, RemoteMessageTypes.Ok, RemoteEmpty.Value, token).ConfigureAwait(false);
                    break;
                case RemoteMessageTypes.FileRead:
                {
                    // A Controller asks, in chunks, for the bytes behind a linked path of a
                    // Conversation, or for a preview retained by one of its holders.
                    var request = message.Read<RemoteFileRead>();
                    // Negative indexes are refused here, before either read path runs.
                    if (request.Index < 0) throw new ArgumentException("The chunk index cannot be negative.");
                    // Exactly two request shapes are accepted. A path with no holder or preview id
                    // reads a linked file. No path with both a holder and a preview id reads a
                    // retained preview, copying its width and height onto the chunk. Any other mix
                    // throws ArgumentException, which becomes invalid; a preview that is missing
                    // becomes not_found.
                    var chunk = request.Path is not null && request.HolderId is null && request.PreviewId is null
                        ? await files.ReadLinkedAsync(request.SessionId, request.Path, request.Index, token).ConfigureAwait(false)
                        : request.Path is null && request.HolderId is { } holderId && request.PreviewId is { } previewId
                            ? await conversations.ReadPreviewAsync(request.SessionId, holderId, previewId, token)
                                .ConfigureAwait(false) switch
                            {
                                { } data => RemoteFileData.Of(data.Data, request.Index) with
                                    { Width = data.Width, Height = data.Height },
                                null => throw new KeyNotFoundException("The retained preview is unavailable."),
                            }
                        : throw new ArgumentException("Choose a linked path or a retained preview holder and id.");
                    await ReplyAsync(from, message, RemoteMessageTypes.FileData, chunk, token).ConfigureAwait(false);
                    break;
                }
                case RemoteMessageTypes.PromptsWatch:
                    // The watcher is added before Ok is sent and before the current queue is read.
                    // It is then sent that queue alone through the only argument, and later
                    // changes reach it through the prompt subscription.
                    lock (gate) promptWatchers.Add(from);
                    await ReplyAsync(from, message, RemoteMessageTypes.Ok, RemoteEmpty.Value, token).ConfigureAwait(false);
                    await SendPromptsAsync(await prompts.ListAsync(token).ConfigureAwait(false), token, from).ConfigureAwait(false);
                    break;
                case RemoteMessageTypes.PromptAnswer:
                {
                    var answer = message.Read<RemotePromptAnswer>();
                    // SettleAsync decides between Ok, already_closed and invalid from what the
                    // answer call returns or throws.
                    await SettleAsync(from, message, () => prompts.AnswerAsync(
                        answer.PromptId, RemoteMapping.Reply(answer.Reply), token), token).ConfigureAwait(false);
                    break;
                }
                case RemoteMessageTypes.PromptDismiss:
                {
                    var dismiss = message.Read<RemotePromptDismiss>();
                    await SettleAsync(from, message, () => prompts.DismissAsync(dismiss.PromptId, token), token).ConfigureAwait(false);
                    break;
                }
                default:
                    // The first helper whose Handles accepts the type serves it, so the order of
                    // this chain matters if two helpers claim the same type. A type that no helper
                    // claims gets an invalid error, unless it is TaskStart or an event; those are
                    // ignored without a reply.
                    if (RemoteProjectEditing.Handles(message.Type))
                        await projectEditing.HandleAsync(from, message, token).ConfigureAwait(false);
                    else if (RemoteSessionControl.Handles(message.Type))
                        await sessionControl.HandleAsync(from, message, token).ConfigureAwait(false);
                    else if (RemoteDiagnosticReads.Handles(message.Type))
                        await diagnostics.HandleAsync(from, message, token).ConfigureAwait(false);
                    else if (RemoteConfiguration.Handles(message.Type))
                        await configuration.HandleAsync(from, message, token).ConfigureAwait(false);
                    else if (RemoteHostUpdates.Handles(message.Type))
                        await updates.HandleAsync(from, message, token).ConfigureAwait(false);
                    else if (RemoteAccess.Handles(message.Type))
                        await serving.Access.HandleAsync(from, message, token).ConfigureAwait(false);
                    else if (RemoteRoster.Handles(message.Type))
                        await serving.Roster.HandleAsync(from, message, token).ConfigureAwait(false);
                    else if (RemoteQueue.Handles(message.Type))
                        await serving.Queue.HandleAsync(from, message, token).ConfigureAwait(false);
                    else if (RemotePlugins.Handles(message.Type))
                        await serving.Plugins.HandleAsync(from, message, token).ConfigureAwait(false);
                    else if (RemoteAccount.Handles(message.Type))
                        await serving.Account.HandleAsync(from, message, token).ConfigureAwait(false);
                    else if (RemotePages.Handles(message.Type))
                        await serving.Pages.HandleAsync(from, message, token).ConfigureAwait(false);
                    else if (RemoteSignIns.Handles(message.Type))
                        await serving.SignIns.HandleAsync(from, message, token).ConfigureAwait(false);
                    else if (RemoteTransfers.Handles(message.Type))
                        await serving.Transfers.HandleAsync(from, message, token).ConfigureAwait(false);
                    else if (RemoteIntegrations.Handles(message.Type))
                    {
                        // When Absent gives a reason, a request is refused as unavailable. An
                        // event type is still passed to HandleAsync despite that reason.
                        var absent = serving.Integrations.Absent(message);
                        if (absent is not null && !RemoteMessageTypes.Events.Contains(message.Type))
                            await FailAsync(from, message, "unavailable", absent, token).ConfigureAwait(false);
                        else await serving.Integrations.HandleAsync(from, message, token).ConfigureAwait(false);
                    }
                    else if (message.Type is not RemoteMessageTypes.TaskStart && !RemoteMessageTypes.Events.Contains(message.Type))
                        await FailAsync(from, message, "invalid", RemoteMessageTypes.UnknownTypeMessage(message.Type), token).ConfigureAwait(false);
                    break;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (RemoteUnavailableException) { }
        catch (KeyNotFoundException error)
        { await FailAsync(from, message, "not_found", error.Message, token).ConfigureAwait(false); }
        catch (Exception error) when (error is ArgumentException or JsonException or InvalidOperationException)
        { await FailAsync(from, message, "invalid", error.Message, token).ConfigureAwait(false); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Only this catch-all branch logs the exception itself; the branches above rely on the
            // warning that FailAsync writes.
            RemoteLog.Warning(logger, $"The Remote request {message.Type} from {from} failed", error);
            await FailAsync(from, message, "unavailable", "The Destination could not serve the request (" +
                error.GetType().Name + "): " + error.Message, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs a prompt answer or dismissal and replies. A false result means the prompt was already
    /// closed and is reported as already_closed. ArgumentException or InvalidOperationException
    /// becomes invalid. Other exceptions propagate to the catch blocks of OnReceivedAsync, and Ok
    /// is sent only after a true result.
    /// </summary>
    private async Task SettleAsync(string from, RemoteMessage message, Func<Task<bool>> settle, CancellationToken cancellationToken)
    {
        try
        {
            if (!await settle().ConfigureAwait(false))
            {
                await FailAsync(from, message, "already_closed",
                    "The prompt was already answered, dismissed or withdrawn.", cancellationToken).ConfigureAwait(false);
                return;
            }
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            await FailAsync(from, message, "invalid", error.Message, cancellationToken).ConfigureAwait(false);
            return;
        }
        await ReplyAsync(from, message, RemoteMessageTypes.Ok, RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
    }

    private async Task ReadTranscriptAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        var read = message.Read<RemoteTranscriptRead>();
        // Without BeforeSequence the read pages forward after AfterSequence. With it, the read
        // pages backward, newest first, from before that sequence, and AfterSequence is not used
        // for the page.
        var forward = read.BeforeSequence is null;
        var page = forward
            ? new TranscriptPage(read.AfterSequence, read.Limit)
            : new TranscriptPage(null, read.Limit) { NewestFirst = true, BeforeSequence = read.BeforeSequence };
        var result = await sessions.ReadTranscriptAsync(new ConversationOwner(read.SessionId), page, cancellationToken).ConfigureAwait(false);
        // The host cursor is placed according to direction. A forward read returns it as
        // NextAfterSequence; a backward read returns it as the transcript's second argument,
        // leaving the other one null.
        var transcript = new RemoteTranscript([.. result.Entries.Select(entry => RemoteMapping.Entry(entry, files.HostRules))],
            forward ? null : result.NextCursor)
        { NextAfterSequence = forward ? result.NextCursor : null };
        // When live state is asked for, it is attached as a session update with AfterSequence as
        // its basis and no entries.
        transcript = transcript with { Live = read.IncludeLive
            ? await ObservationAsync(read.SessionId, read.AfterSequence, [], cancellationToken).ConfigureAwait(false)
            : null };
        await ReplyAsync(from, message, RemoteMessageTypes.TranscriptRead, transcript, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds one SessionUpdate. Busy comes from the live observation when there is one; otherwise
    /// it comes from the stored session, and an unknown session counts as not busy. The stream
    /// change is end when there is no observation or its streaming text is empty, and replace with
    /// that text otherwise. The observation is also attached as serialized JSON.
    /// </summary>
    private async Task<RemoteSessionUpdate> ObservationAsync(Guid sessionId, long? basis,
        IReadOnlyList<RemoteEntry> entries, CancellationToken cancellationToken)
    {
        var observation = conversations.Read(sessionId);
        var busy = observation?.Busy ?? (await sessions.GetSessionAsync(sessionId, cancellationToken).ConfigureAwait(false))?.IsBusy == true;
        return new(sessionId, basis, busy, entries,
            new RemoteStreamChange(observation is null || observation.Streaming.Length == 0 ? "end" : "replace",
                observation?.Streaming ?? ""), RemoteMapping.Queue(observation))
        { Observation = observation is null ? null
            : JsonSerializer.SerializeToElement(observation, RemoteJson.Options) };
    }

    /// <summary>
    /// Replaces the Controller's watch with one for the requested session, starting after
    /// AfterSequence. It subscribes to that session's responses if no subscription exists yet,
    /// starts the timer if it is stopped, and finally releases any session that lost its last
    /// watcher through the replacement.
    /// </summary>
    private async Task WatchAsync(string controller, RemoteSessionWatch request, CancellationToken cancellationToken)
    {
        bool subscribe;
        lock (gate)
        {
            watches[controller] = new Watch(controller, request.SessionId, request.AfterSequence);
            subscribe = !responseSubscriptions.ContainsKey(request.SessionId);
            // The timer is created only when missing, and the task from each tick is discarded.
            // TickAsync catches its own per-watch failures, and its semaphore prevents overlapping
            // ticks.
            timer ??= time.CreateTimer(_ => _ = TickAsync(), null, Tick, Tick);
        }
        if (subscribe)
        {
            // The subscription is made outside the lock because it is awaited. Its callback, like
            // the session one, only marks the session dirty.
            var registration = await sessions.SubscribeResponsesAsync(request.SessionId, (response, _) =>
            {
                changed[response.SessionId] = 0;
                return ValueTask.CompletedTask;
            }, cancellationToken).ConfigureAwait(false);
            bool stored;
            // Two watches of the same session can both reach this point. The first TryAdd wins,
            // and the loser disposes its own duplicate registration.
            lock (gate) stored = responseSubscriptions.TryAdd(request.SessionId, registration);
            if (!stored) await registration.DisposeAsync().ConfigureAwait(false);
        }
        // The watch replaced above may have been the last one naming its old session; this call
        // drops that session's subscription.
        await ReleaseUnwatchedAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The relay says who is still there. A Controller that vanishes without a goodbye is released
    /// here, at the roster, instead of at the first failed send.
    /// </summary>
    private void OnClientsChanged()
    {
        // The connected set is built before taking the lock, so the lock is held only for the
        // removals.
        HashSet<string> connected = [.. link.Clients.Select(client => client.ClientId)];
        lock (gate)
        {
            foreach (var controller in watches.Keys.Where(controller => !connected.Contains(controller)).ToArray())
                watches.Remove(controller);
            promptWatchers.RemoveWhere(controller => !connected.Contains(controller));
        }
        // Not awaited, because this is a synchronous event handler; ReleaseUnwatchedAsync logs its
        // own disposal failures.
        _ = ReleaseUnwatchedAsync();
    }

    /// <summary>
    /// Finds subscriptions whose session no watch names, and removes them under the lock. It
    /// disposes them after the lock, logging failures rather than throwing. It also stops the timer
    /// when no watches remain, and the next WatchAsync creates a new one.
    /// </summary>
    private async Task ReleaseUnwatchedAsync()
    {
        IPluginRegistration[] obsolete;
        lock (gate)
        {
            HashSet<Guid> watched = [.. watches.Values.Select(watch => watch.SessionId)];
            var stale = responseSubscriptions.Keys.Where(session => !watched.Contains(session)).ToArray();
            obsolete = [.. stale.Select(session => responseSubscriptions[session])];
            foreach (var session in stale) responseSubscriptions.Remove(session);
            if (watches.Count == 0) { timer?.Dispose(); timer = null; }
        }
        foreach (var registration in obsolete)
        {
            try { await registration.DisposeAsync().ConfigureAwait(false); }
            catch (Exception error) when (error is not OutOfMemoryException)
            { RemoteLog.Warning(logger, "A Remote response subscription did not end", error); }
        }
    }

    /// <summary>
    /// One timer pass: it drains the dirty marks once and gives each current watch one UpdateAsync.
    /// A session marked after its key was removed stays in changed and is seen on the next pass.
    /// </summary>
    private async Task TickAsync()
    {
        // A zero timeout means a pass that finds the previous one still running is skipped, rather
        // than queued behind it.
        if (!await ticking.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            if (lifetime.IsCancellationRequested) return;
            Watch[] current;
            // The watches are snapshotted so that UpdateAsync can await sends without holding the
            // lock.
            lock (gate) current = [.. watches.Values];
            HashSet<Guid> dirty = [];
            foreach (var session in changed.Keys)
                if (changed.TryRemove(session, out _)) dirty.Add(session);
            foreach (var watch in current)
            {
                try { await UpdateAsync(watch, dirty.Contains(watch.SessionId), lifetime.Token).ConfigureAwait(false); }
                catch (RemoteUnavailableException)
                {
                    // Removal happens only if the stored watch is still this instance. If the
                    // Controller sent a new SessionWatch since the snapshot, the newer watch is
                    // kept.
                    lock (gate) { if (watches.TryGetValue(watch.Controller, out var existing) && existing == watch) watches.Remove(watch.Controller); }
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
                catch (Exception error) when (error is not OutOfMemoryException)
                { RemoteLog.Warning(logger, $"The Remote watch of {watch.SessionId} for {watch.Controller} failed", error); }
            }
        }
        finally { ticking.Release(); }
    }

    /// <summary>
    /// Sends at most one catch-up batch per tick for a watch, then a plain update if needed. A
    /// first pass reads after the watch's starting sequence; with no starting sequence it sends no
    /// entries and sets LastSequence to 0. A drain pass continues while the last batch was full.
    /// After that, or when nothing is left to drain, an update with no entries is sent only if the
    /// session was marked dirty or has a live observation.
    /// </summary>
    private async Task UpdateAsync(Watch watch, bool dirty, CancellationToken cancellationToken)
    {
        var observation = conversations.Read(watch.SessionId);
        if (watch.First)
        {
            watch.First = false;
            var last = watch.LastSequence;
            // For example, with a start of 40 and entries 41 to 45 returned, LastSequence becomes
            // 45 and the update carries those five entries with basis 40.
            var result = last is not null
                ? await sessions.ReadTranscriptAsync(new ConversationOwner(watch.SessionId),
                    new TranscriptPage(last), cancellationToken).ConfigureAwait(false)
                : new TranscriptResult([], null);
            if (result.Entries.Count > 0) watch.LastSequence = result.Entries[^1].Sequence;
            else watch.LastSequence ??= 0;
            var update = await ObservationAsync(watch.SessionId, last,
                [.. result.Entries.Select(Entry)], cancellationToken).ConfigureAwait(false);
            await link.SendAsync(watch.Controller, RemoteMessageTypes.SessionUpdate, update, null, cancellationToken).ConfigureAwait(false);
            // A full batch means the initial read stopped before the end of the transcript:
            // ask for the next page at once rather than waiting for the host to append again.
            watch.More = result.Entries.Count == new TranscriptPage().Limit;
            // When More is set, control falls through to the dirty check below, so the same tick
            // can also send a plain update.
            if (!watch.More) return;
        }
        else if (watch.More)
        {
            // The previous batch was full: drain the next one.
            var page = new TranscriptPage(watch.LastSequence);
            var next = await sessions.ReadTranscriptAsync(new ConversationOwner(watch.SessionId),
                page, cancellationToken).ConfigureAwait(false);
            // When the batch is not empty and a cursor is present, only entries after LastSequence
            // are kept, capped at the page limit; otherwise the batch is used as returned.
            IReadOnlyList<TranscriptEntry> entries = next.Entries is { Count: > 0 } batch
                && next.NextCursor is { }
                    ? [.. batch.Where(entry => entry.Sequence > watch.LastSequence).Take(page.Limit)]
                    : next.Entries;
            if (entries.Count > 0)
            {
                var basis = watch.LastSequence;
                watch.LastSequence = entries[^1].Sequence;
                // Draining continues on the following ticks for as long as the host reports a
                // further cursor.
                watch.More = next.NextCursor is not null;
                await link.SendAsync(watch.Controller, RemoteMessageTypes.SessionUpdate,
                    await ObservationAsync(watch.SessionId, basis,
                        [.. entries.Select(Entry)], cancellationToken).ConfigureAwait(false), null, cancellationToken).ConfigureAwait(false);
                return;
            }
            // An empty batch ends the drain, and the method goes on to the plain update.
            watch.More = false;
        }
        // While a conversation has a live observation, this sends an update on every tick, even
        // when nothing was marked dirty.
        if (!dirty && observation is null) return;
        await link.SendAsync(watch.Controller, RemoteMessageTypes.SessionUpdate,
            await ObservationAsync(watch.SessionId, null, [], cancellationToken).ConfigureAwait(false), null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// With only set, it sends to that Controller alone, whether or not it is still in
    /// promptWatchers; otherwise it sends to a snapshot of all watchers. The state is built once
    /// and shared. An oversized frame is logged and skipped until the next change. An unavailable
    /// watcher is removed from the set.
    /// </summary>
    private async Task SendPromptsAsync(ImmutableArray<QueuedPrompt> queue, CancellationToken cancellationToken,
        string? only = null)
    {
        string[] watchers;
        lock (gate) watchers = only is null ? [.. promptWatchers] : [only];
        // With no one to send to, the state is never built, which also skips the project lookup in
        // StateAsync.
        if (watchers.Length == 0) return;
        var state = await StateAsync(queue, cancellationToken).ConfigureAwait(false);
        foreach (var watcher in watchers)
        {
            try { await link.SendAsync(watcher, RemoteMessageTypes.PromptsState, state, cancellationToken: cancellationToken).ConfigureAwait(false); }
            catch (RelayFrameTooLargeException)
            { RemoteLog.Warning(logger, $"The Remote prompt state for {watcher} is larger than one relay frame; it is skipped until the next change", null); }
            catch (RemoteUnavailableException)
            { lock (gate) promptWatchers.Remove(watcher); }
        }
    }

    /// <summary>
    /// Projects are listed only when at least one shown prompt has a session id. Their names are
    /// keyed by project id for RemoteMapping.Prompt. Prompts that the mapping does not turn into a
    /// RemotePrompt are dropped by OfType.
    /// </summary>
    internal async Task<RemotePromptsState> StateAsync(IReadOnlyList<QueuedPrompt> queue, CancellationToken cancellationToken)
    {
        var shown = queue.Where(prompt => prompt.FeatureId != FeatureId).ToArray();
        Dictionary<Guid, string> names = [];
        if (shown.Any(prompt => prompt.Prompt.SessionId is not null))
            foreach (var project in await sessions.ListProjectsAsync(true, cancellationToken).ConfigureAwait(false))
                names[project.Id] = project.Name;
        return new([.. shown.Select(prompt => RemoteMapping.Prompt(prompt, names)).OfType<RemotePrompt>()]);
    }

    /// <summary>
    /// Every direct reply carries the request's id in replyTo, which is how the Controller matches
    /// it to its request.
    /// </summary>
    private Task ReplyAsync(string to, RemoteMessage request, string type, object body, CancellationToken cancellationToken) =>
        link.SendAsync(to, type, body, replyTo: request.Id, cancellationToken: cancellationToken);

    /// <summary>
    /// Logs the refusal, then sends an Error with the code and message as a reply to the request. A
    /// send that fails with one of the three listed exceptions is logged, so an error reply raised
    /// inside a catch block of OnReceivedAsync does not throw again.
    /// </summary>
    private async Task FailAsync(string to, RemoteMessage request, string code, string message, CancellationToken cancellationToken)
    {
        RemoteLog.Warning(logger, $"The Remote request {request.Type} from {to} was refused ({code}): {message}", null);
        try { await link.SendAsync(to, RemoteMessageTypes.Error, new RemoteError(code, message), replyTo: request.Id,
            cancellationToken: cancellationToken).ConfigureAwait(false); }
        // The reply frame can outlive the request's Controller, the relay link or the request itself.
        catch (Exception error) when (error is RemoteUnavailableException or RelayFrameTooLargeException or OperationCanceledException)
        { RemoteLog.Warning(logger, $"The Remote error reply to {request.Type} from {to} was not sent", error); }
    }

    /// <summary>
    /// Entry mapping with the host file rules; it is the same call ReadTranscriptAsync makes
    /// inline.
    /// </summary>
    private RemoteEntry Entry(TranscriptEntry entry) => RemoteMapping.Entry(entry, files.HostRules);

    /// <summary>
    /// Mutable per-Controller state, changed only inside TickAsync, where the semaphore serializes
    /// it. LastSequence is the highest sequence already sent, First marks the pending initial
    /// catch-up, and More marks an unfinished drain.
    /// </summary>
    private sealed class Watch(string controller, Guid sessionId, long? afterSequence)
    {
        public string Controller { get; } = controller;
        public Guid SessionId { get; } = sessionId;
        public long? LastSequence { get; set; } = afterSequence;
        public bool First { get; set; } = true;
        /// <summary>A previous batch was full: the drain continues.</summary>
        public bool More { get; set; }
    }
}
