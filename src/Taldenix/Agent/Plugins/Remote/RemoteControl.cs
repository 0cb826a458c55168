using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.OAuthBroker.Client;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Remote control to a selected Torvalin 2, its replies, and the prompt and roster watches it
/// keeps alive.
/// </summary>
/// <remarks>
/// Only the selected owner is driven, and only its events are honoured. A watch it registered
/// is re-sent whenever the link connects or the owner comes back online, so a relay restart
/// heals by itself.
/// Open views register their watch through <see cref="KeepAsync"/> and the control sends it
/// again on a reconnect.
/// </remarks>
internal sealed class RemoteControl : IDisposable
{
    private readonly RemoteLink link;
    private readonly RemoteMirror mirror;
    private readonly INotifier notifications;
    private readonly ILogger logger;
    private readonly object gate = new();
    private readonly List<Kept> kept = new();
    private RelayClientInfo? destination;
    private Guid? watchedSession;
    private Func<long?>? held;
    private RemoteRefreshLoop? transcriptRefresh;
    private Guid? openDraft;
    private Task<RemoteAttachmentRules>? rules;
    private bool destinationOffline;

    /// <summary>
    /// An update of the watched session's transcript, for the view to apply. Raised on the
    /// thread the link's callbacks or the refresh loop run on.
    /// </summary>
    public event Func<RemoteSessionUpdate, Task>? SessionUpdated;

    /// <summary>
    /// A connection editing surface changed on the owner. Raised on the thread the link's
    /// callbacks run on; it is raised with null when the draft is gone.
    /// </summary>
    public event Action<RemoteConnectionDraft?>? DraftChanged;

    /// <summary>
    /// Progress pushed by the owner for hosting this panel asked for. Raised on the thread the
    /// link's callbacks run on.
    /// </summary>
    public event Action<RemoteHostProgress>? HostProgressed;

    /// <summary>
    /// The owner's roster changed, from the watch this panel keeps with it. Raised on the thread
    /// the link's callbacks run on.
    /// </summary>
    public event Action? RosterChanged;

    /// <summary>
    /// An event of the owner that nothing above took, for a held action to wait on.
    /// Raised on the thread the link's callbacks run on.
    /// </summary>
    public event Action<RemoteMessage>? EventReceived;

    /// <summary>
    /// The link, the owner, or a panel's use of it changed.
    /// </summary>
    /// <remarks>
    /// Raised on the thread the link's callbacks run on.
    /// </remarks>
    public event Action? Changed;

    /// <summary>
    /// Initializes a new instance of the <see cref="RemoteControl"/> class.
    /// </summary>
    /// <param name="link">
    /// Remote relay link that carries the requests.
    /// </param>
    /// <param name="mirror">
    /// Mirror the owner's prompts are shown through.
    /// </param>
    /// <param name="notifications">Notifier that interactions are surfaced through.</param>
    /// <param name="logger">Logger.</param>
    public RemoteControl(
        RemoteLink link,
        RemoteMirror mirror,
        INotifier notifications,
        ILogger logger)
    {
        this.link = link;
        this.mirror = mirror;
        this.notifications = notifications;
        this.logger = logger;
    }

    /// <summary>
    /// Gets the owner the panel is selected on, or null.
    /// </summary>
    public RelayClientInfo? Destination
    {
        get
        {
            lock (gate)
            {
                return destination;
            }
        }
    }

    /// <summary>
    /// Subscribes to the relay link.
    /// </summary>
    public void Start()
    {
        link.Received += OnReceivedAsync;
        link.ClientsChanged += OnClientsChanged;
        link.ClientOnline += OnClientOnlineAsync;
        link.Connected += OnConnectedAsync;
    }

    /// <summary>
    /// Forgets the owner and the watches, and unsubscribes from the relay link.
    /// </summary>
    public void Dispose()
    {
        link.Received -= OnReceivedAsync;
        link.ClientsChanged -= OnClientsChanged;
        link.ClientOnline -= OnClientOnlineAsync;
        link.Connected -= OnConnectedAsync;

        string? former;
        lock (gate)
        {
            former = destination?.ClientId;
            destination = null;
            kept.Clear();
        }

        if (former is not null)
        {
            // The mirror is released outside the lock so that it cannot call back into this
            // control while the gate is held.
            mirror.ReleaseAll(former, "panel");
        }
    }

    /// <summary>
    /// Selects the owner the panel drives, or clears it.
    /// </summary>
    /// <remarks>
    /// Changing the owner forgets the transcript and draft watches and the attachment rules,
    /// and releases what the mirror was holding for the former owner.
    /// </remarks>
    /// <param name="selected">Owner to control, or null to stop controlling one of
    /// my Torvalin 2 instances.</param>
    /// <param name="cancellationToken">A token to cancel the call.</param>
    public async Task SelectAsync(RelayClientInfo? selected, CancellationToken cancellationToken)
    {
        string? former;
        lock (gate)
        {
            former = destination?.ClientId;
            destination = selected;
            // Clearing the session, cursor and refresh loop makes any transcript read still queued
            // for the former owner fail the check in ApplySessionUpdateAsync and stop there.
            watchedSession = null;
            held = null;
            transcriptRefresh = null;
            openDraft = null;
            // The attachment rules are per owner, so a cached read of the former one must not be
            // handed out for the new one.
            rules = null;
            destinationOffline = false;
            // Views' kept watches belong to the former owner, so they are dropped here and not
            // re-sent to the new one; a view that still needs one registers it again.
            kept.Clear();
        }

        // The mirror is released only when the owner actually changes; selecting the same owner
        // again keeps what it shows, though the watches below are still sent afresh.
        if (former is not null && former != selected?.ClientId)
        {
            mirror.ReleaseAll(former, "panel");
        }

        // Changed is raised before the watches are sent, so the view switches at once and does not
        // wait on the relay round trips below.
        Changed?.Invoke();
        if (selected is null)
        {
            return;
        }

        // Prompt and roster watch failures are logged inside these calls, so selecting an owner
        // that is offline still completes.
        await WatchPromptsAsync(selected, cancellationToken).ConfigureAwait(false);
        await WatchRosterAsync(selected, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts reading one of my Torvalin 2 instances' selected session and reloading it as
    /// its transcript changes.
    /// </summary>
    /// <remarks>
    /// Fails if no owner is selected. Only one session is watched at a time; selecting an
    /// owner or opening another session drops the watch of the former one.
    /// </remarks>
    /// <param name="sessionId">Session to read.</param>
    /// <param name="newestHeld">
    /// Sequence of the newest transcript message the caller holds, or null for none.
    /// </param>
    /// <param name="cancellationToken">A token to cancel the watch.</param>
    public async Task WatchAsync(Guid sessionId, Func<long?> newestHeld, CancellationToken cancellationToken)
    {
        RelayClientInfo selected;
        lock (gate)
        {
            selected = destination
                ?? throw new InvalidOperationException("No Destination is selected.");
            // The fields change before the watch request goes out, so a session.update that
            // arrives before the reply is already matched to this session.
            watchedSession = sessionId;
            held = newestHeld;
            // The loop captures this call's owner, session and cursor delegate, so a later
            // WatchAsync or SelectAsync leaves it applying nothing, since ApplySessionUpdateAsync
            // compares those with the current fields.
            transcriptRefresh = new RemoteRefreshLoop(() => RemoteDownload.ReadCurrentAsync(
                new RemoteUpload.Request(
                    (type, body, token) => link.RequestAsync(selected.ClientId, type, body, token)),
                sessionId,
                newestHeld,
                update => ApplySessionUpdateAsync(selected.ClientId, sessionId, newestHeld, update),
                cancellationToken));
        }

        // Unlike the resend path, a refusal here is not caught, so the caller learns that the
        // session could not be watched; the fields set above stay in place and a reconnect tries
        // the watch again.
        await WatchSessionAsync(selected, sessionId, newestHeld(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Re-sends a watch after a reconnect until the returned object is disposed.
    /// </summary>
    /// <remarks>
    /// A view uses this for a watch it registered itself, which the control does not know of;
    /// <paramref name="end"/> is sent when the view ends it, so the owner stops sending.
    /// Failures of a re-send are logged; those of the watch-end are ignored.
    /// </remarks>
    /// <param name="send">Sends the watch once.</param>
    /// <param name="end">Sends the matching watch-end at most once, or null.</param>
    /// <param name="cancellationToken">A token to cancel the initial send.</param>
    public async Task<IAsyncDisposable> KeepAsync(
        Func<CancellationToken, Task> send,
        Func<Task>? end,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(send);

        var watch = new Kept(this, send, end);
        lock (gate)
        {
            // The watch is listed before its first send, so a reconnect that happens during that
            // send re-sends it as well; the owner may then receive it twice.
            kept.Add(watch);
        }

        try
        {
            await send(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            lock (gate)
            {
                // A watch whose first send failed is never re-sent and never gets its end sent;
                // the caller sees the error and holds no handle to dispose.
                kept.Remove(watch);
            }

            throw;
        }

        return watch;
    }

    /// <summary>
    /// Records the draft whose editing surface is open, so a reconnect reads it again.
    /// </summary>
    /// <param name="draftId">Draft id, or null when none is open.</param>
    public void TrackDraft(Guid? draftId)
    {
        lock (gate)
        {
            openDraft = draftId;
        }
    }

    /// <summary>
    /// Sends a request to the owner and reads the reply.
    /// </summary>
    /// <typeparam name="T">Reply body type.</typeparam>
    /// <param name="type">Request type.</param>
    /// <param name="body">Request body.</param>
    /// <param name="expected">
    /// Reply type that success carries; anything else is a broken contract.
    /// </param>
    /// <param name="cancellationToken">A token to cancel the request.</param>
    /// <exception cref="RemoteUnavailableException">
    /// No owner is selected, it is offline, or the relay link is down.
    /// </exception>
    /// <exception cref="TimeoutException">The owner did not answer in time.</exception>
    /// <exception cref="RemoteErrorException">The owner refused.</exception>
    public async Task<T> RequestAsync<T>(
        string type,
        object? body,
        string expected,
        CancellationToken cancellationToken = default)
    {
        var reply = await SendRequestAsync(type, body, cancellationToken).ConfigureAwait(false);
        return reply.Expect(expected).Read<T>();
    }

    /// <summary>
    /// Sends a request to the owner and hands back the reply, whatever its type.
    /// </summary>
    /// <param name="type">Request type.</param>
    /// <param name="body">Request body.</param>
    /// <param name="cancellationToken">A token to cancel the request.</param>
    /// <exception cref="RemoteUnavailableException">
    /// No owner is selected, it is offline, or the relay link is down.
    /// </exception>
    /// <exception cref="TimeoutException">The owner did not answer in time.</exception>
    /// <exception cref="RemoteErrorException">The owner refused.</exception>
    public Task<RemoteMessage> SendRequestAsync(string type, object? body, CancellationToken cancellationToken = default)
    {
        var owner = Destination
            ?? throw new RemoteUnavailableException("No Destination is selected.");

        return link.RequestAsync(owner.ClientId, type, body, cancellationToken);
    }

    /// <summary>
    /// Sends an event to the owner, which expects none back.
    /// </summary>
    /// <param name="type">Event type.</param>
    /// <param name="body">Event body.</param>
    /// <param name="cancellationToken">A token to cancel the send.</param>
    /// <exception cref="RemoteUnavailableException">
    /// No owner is selected, it is offline, or the relay link is down.
    /// </exception>
    public Task SendEventAsync(string type, object? body, CancellationToken cancellationToken = default)
    {
        var owner = Destination
            ?? throw new RemoteUnavailableException("No Destination is selected.");

        return link.SendAsync(owner.ClientId, type, body, null, cancellationToken);
    }

    /// <summary>
    /// Reads the guardrails attachments are checked against, once for every panel.
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the first read.</param>
    /// <exception cref="RemoteUnavailableException">
    /// No owner is selected, it is offline, or the relay link is down.
    /// </exception>
    /// <exception cref="TimeoutException">The owner did not answer in time.</exception>
    /// <exception cref="RemoteErrorException">The owner refused.</exception>
    public Task<RemoteAttachmentRules> RulesAsync(CancellationToken cancellationToken)
    {
        lock (gate)
        {
            // A faulted or canceled read is not cached, so the next call asks again; a read still
            // running is shared by every caller. The first caller's token also cancels the read
            // the others share.
            if (rules is { IsFaulted: false, IsCanceled: false } read)
            {
                return read;
            }

            // The assignment inside the lock makes two callers racing here get the same task, not
            // two requests.
            return rules = RequestAsync<RemoteAttachmentRules>(
                "attachment.rules",
                RemoteEmpty.Value,
                "attachment.rules",
                cancellationToken);
        }
    }

    /// <summary>
    /// Downloads, in order, the pieces of the file at <paramref name="path"/>; see
    /// <see cref="RemoteDownload.ReadFileAsync"/>.
    /// </summary>
    public Task<byte[]> ReadFileAsync(
        string clientId,
        Guid sessionId,
        string path,
        long limit,
        CancellationToken cancellationToken)
    {
        return RemoteDownload.ReadFileAsync(
            new RemoteUpload.Request(
                (type, body, token) => link.RequestAsync(clientId, type, body, token)),
            sessionId,
            path,
            limit,
            cancellationToken);
    }

    /// <summary>
    /// Downloads a rendered page of a document message; see
    /// <see cref="RemoteDownload.ReadPreviewAsync"/>.
    /// </summary>
    public Task<(byte[] Bytes, int? PageCount, int? HighestPage)?> ReadPreviewAsync(
        string clientId,
        Guid sessionId,
        Guid holderId,
        Guid previewId,
        CancellationToken cancellationToken)
    {
        return RemoteDownload.ReadPreviewAsync(
            new RemoteUpload.Request(
                (type, body, token) => link.RequestAsync(clientId, type, body, token)),
            sessionId,
            holderId,
            previewId,
            cancellationToken);
    }

    private async Task WatchPromptsAsync(RelayClientInfo selected, CancellationToken cancellationToken)
    {
        try
        {
            (await link.RequestAsync(
                    selected.ClientId,
                    "prompts.watch",
                    RemoteEmpty.Value,
                    cancellationToken)
                .ConfigureAwait(false))
                .Expect("ok");
        }
        catch (Exception error)
            when (error is RemoteUnavailableException or TimeoutException or RemoteErrorException)
        {
            RemoteLog.Warning(
                logger,
                "The Remote prompt watch of " + selected.ClientId + " was not accepted",
                error);
        }
    }

    private async Task WatchRosterAsync(RelayClientInfo selected, CancellationToken cancellationToken)
    {
        try
        {
            (await link.RequestAsync(
                    selected.ClientId,
                    "roster.watch",
                    RemoteEmpty.Value,
                    cancellationToken)
                .ConfigureAwait(false))
                .Expect("ok");
        }
        catch (Exception error)
            when (error is RemoteUnavailableException or TimeoutException or RemoteErrorException)
        {
            RemoteLog.Warning(
                logger,
                "The Remote roster watch of " + selected.ClientId + " was not accepted",
                error);
        }

        // A roster change is raised even when the watch was refused, so the view reloads the
        // roster; it is skipped if another owner was selected during the request.
        if (Destination?.ClientId == selected.ClientId)
        {
            RosterChanged?.Invoke();
        }
    }

    private async Task ReadDraftAsync(RelayClientInfo selected, Guid draftId)
    {
        try
        {
            var reply = await link.RequestAsync(
                    selected.ClientId,
                    "connection.read",
                    new RemoteConnectionDraftRef(draftId),
                    CancellationToken.None)
                .ConfigureAwait(false);
            // The draft comes back from the same owner whose events carry connection.draft, so the
            // view handles a reread and a pushed change alike.
            DraftChanged?.Invoke(reply.Expect("connection.draft").Read<RemoteConnectionDraft>());
        }
        catch (RemoteErrorException error) when (error.Code == "not_found")
        {
            // The id is cleared only if it is still the open draft, so a draft opened while this
            // read was waiting is not forgotten.
            lock (gate)
            {
                if (openDraft == draftId)
                {
                    openDraft = null;
                }
            }

            // Null tells the view the draft no longer exists on the owner, so it closes its
            // editing surface.
            DraftChanged?.Invoke(null);
        }
        catch (Exception error)
            when (error is RemoteUnavailableException or TimeoutException or RemoteErrorException)
        {
            RemoteLog.Warning(
                logger,
                "The connection draft " + draftId + " of " + selected.ClientId + " was not read again",
                error);
        }
    }

    private async Task WatchSessionAsync(
        RelayClientInfo selected,
        Guid sessionId,
        long? afterSequence,
        CancellationToken cancellationToken)
    {
        (await link.RequestAsync(
                selected.ClientId,
                "session.watch",
                new RemoteSessionWatch(sessionId, afterSequence),
                cancellationToken)
            .ConfigureAwait(false))
            .Expect("ok");
    }

    private async Task OnReceivedAsync(string from, RemoteMessage message)
    {
        RelayClientInfo? selected;
        Guid? watched;
        lock (gate)
        {
            selected = destination;
            watched = watchedSession;
        }

        // Only the owner this panel controls is believed, and only its events; a reply carries
        // the request it answers and goes to whoever sent that request.
        if (selected is null || selected.ClientId != from || message.ReplyTo is not null)
        {
            return;
        }

        switch (message.Type)
        {
            case "prompts.state":
                mirror.Show(
                    from,
                    selected.Name,
                    "panel",
                    message.Read<RemotePromptsState>().Prompts);
                break;
            case "session.update":
            {
                var update = message.Read<RemoteSessionUpdate>();
                // Updates for a session other than the watched one fall through to EventReceived,
                // as does everything when no session is watched.
                if (update is not null && update.SessionId == watched)
                {
                    RemoteRefreshLoop? refresh;
                    Func<long?>? cursor;
                    lock (gate)
                    {
                        refresh = transcriptRefresh;
                        cursor = held;
                    }

                    if (refresh is not null && cursor is not null)
                    {
                        // The read is not awaited, so a slow transcript reload does not hold up
                        // prompts, drafts or notices arriving behind it; its failures surface in
                        // ObserveUpdateAsync.
                        _ = ObserveUpdateAsync(refresh, update, cursor, selected.ClientId);
                    }

                    // A handled transcript update is not raised as EventReceived; only events that
                    // nothing above took reach it.
                    return;
                }

                break;
            }

            // With no handler the case does not match and the message is passed on to
            // EventReceived below.
            case "connection.draft" when DraftChanged is not null:
                DraftChanged(message.Read<RemoteConnectionDraft>());
                break;
            case "host.progress" when HostProgressed is not null:
                HostProgressed(message.Read<RemoteHostProgress>());
                break;
            case "roster.changed" when RosterChanged is not null:
                RosterChanged();
                break;
            case "notice":
                await ShowNoticeAsync(selected, message.Read<RemoteNotice>()).ConfigureAwait(false);
                break;
        }

        EventReceived?.Invoke(message);
    }

    /// <summary>
    /// Observes the read of a transcript update, which may load the transcript again, so the
    /// receive path that called this is not paused with it.
    /// </summary>
    private async Task ObserveUpdateAsync(
        RemoteRefreshLoop refresh,
        RemoteSessionUpdate update,
        Func<long?> cursor,
        string clientId)
    {
        try
        {
            await refresh.ApplyOrRefreshAsync(
                async () =>
                {
                    // When the update cannot be applied to what the view holds, as after a gap in
                    // sequence, the whole transcript is read again in place of applying it.
                    if (!RemoteDownload.CanApplyInline(update, cursor()))
                    {
                        await refresh.RequestAsync().ConfigureAwait(false);
                        return;
                    }

                    await ApplySessionUpdateAsync(clientId, update.SessionId, cursor, update)
                        .ConfigureAwait(false);
                })
                .ConfigureAwait(false);
        }
        catch (Exception error)
            when (error is not OutOfMemoryException and not OperationCanceledException)
        {
            // Cancellation is left out so that leaving the session does not show a warning toast.
            RemoteLog.Warning(logger, "The Remote transcript update could not be read", error);

            try
            {
                await notifications
                    .NotifyAsync(new ToastNotification(
                        "Remote transcript",
                        "The latest transcript could not be read. Try again.",
                        ToastLevel.Warning))
                    .ConfigureAwait(false);
            }
            catch (InvalidOperationException alert)
            {
                // The toast failure is only logged, so a failed warning never reaches the receive
                // path.
                RemoteLog.Warning(logger, "The Remote transcript warning could not be shown", alert);
            }
        }
    }

    private async Task ApplySessionUpdateAsync(
        string clientId,
        Guid sessionId,
        Func<long?> cursor,
        RemoteSessionUpdate update)
    {
        lock (gate)
        {
            // The view may have moved on while the read was waiting its turn; a refresh it did
            // not ask for never reaches the window. The cursor is a delegate captured when this
            // update was queued, and a window rebuild replaces it, so that rebuild is caught too.
            if (destination?.ClientId != clientId || watchedSession != sessionId || !ReferenceEquals(held, cursor))
            {
                return;
            }
        }

        // The handlers are awaited one at a time, in order.
        var handlers = SessionUpdated;
        if (handlers is null)
        {
            return;
        }

        // Each handler is awaited before the next, so a view applying updates never sees two at
        // once from one update; one that throws stops the rest.
        foreach (var handler in handlers.GetInvocationList())
        {
            await ((Func<RemoteSessionUpdate, Task>)handler)(update).ConfigureAwait(false);
        }
    }

    private async Task ShowNoticeAsync(RelayClientInfo selected, RemoteNotice notice)
    {
        // An unknown or missing level becomes Info, not an error.
        var level = Enum.TryParse<ToastLevel>(notice.Level, out var parsed) ? parsed : ToastLevel.Info;
        try
        {
            await notifications
                .NotifyAsync(new ToastNotification(
                    selected.Name + ": " + notice.Title,
                    notice.Message,
                    level))
                .ConfigureAwait(false);
        }
        catch (InvalidOperationException error)
        {
            RemoteLog.Warning(logger, "A notice of " + selected.ClientId + " was not shown", error);
        }
    }

    private void OnClientsChanged()
    {
        // Prompts of instances that left are withdrawn before the owner check, whichever owner is
        // selected.
        mirror.WithdrawDisconnected();

        // An owner missing from the roster is taken to be offline until it comes back online
        // or the link connects again, and its watches are then sent again.
        lock (gate)
        {
            var selected = destination;
            if (selected is not null && link.Find(selected.ClientId) is null)
            {
                // Only the offline flag is set here; a selected owner that reappears is handled by
                // OnClientOnlineAsync, so the watches are not re-sent twice.
                destinationOffline = true;
            }
        }

        Changed?.Invoke();
    }

    private async Task OnClientOnlineAsync(RelayClientInfo client)
    {
        bool back;
        lock (gate)
        {
            // The watches are re-sent only to an owner that was marked offline; a plain roster
            // refresh for an online owner sends nothing.
            back = destination?.ClientId == client.ClientId && destinationOffline;
            if (back)
            {
                destinationOffline = false;
            }
        }

        if (back)
        {
            await ResendAsync().ConfigureAwait(false);
        }
    }

    private Task OnConnectedAsync()
    {
        lock (gate)
        {
            // A fresh connection re-sends everything itself, so an online event that follows does
            // not send it a second time.
            destinationOffline = false;
        }

        return ResendAsync();
    }

    private async Task ResendAsync()
    {
        RelayClientInfo? selected;
        Guid? session;
        Func<long?>? newest;
        Guid? draft;
        Kept[] watches;
        lock (gate)
        {
            // The owner keeps the instance it was selected as, so the live instance of it comes
            // from the roster, which the reconnect can have refreshed.
            selected = destination is null ? null : link.Find(destination.ClientId) ?? destination;
            session = watchedSession;
            newest = held;
            draft = openDraft;
            watches = kept.ToArray();
        }

        // The owner going offline between the connect event and this lock is caught by its own
        // online event when it comes back; watches sent now would reach nobody.
        if (selected is null || link.Find(selected.ClientId) is null)
        {
            return;
        }

        await WatchPromptsAsync(selected, CancellationToken.None).ConfigureAwait(false);
        await WatchRosterAsync(selected, CancellationToken.None).ConfigureAwait(false);

        if (draft is { } draftId)
        {
            // Nothing else would ask for the state of the open draft, so it is read once here.
            await ReadDraftAsync(selected, draftId).ConfigureAwait(false);
        }

        if (session is { } sessionId && newest is not null)
        {
            try
            {
                // The cursor is read now, so the owner resends only what came after the newest
                // message the view holds at this moment.
                await WatchSessionAsync(selected, sessionId, newest(), CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception error)
                when (error is RemoteUnavailableException or TimeoutException or RemoteErrorException)
            {
                RemoteLog.Warning(
                    logger,
                    "The Remote session watch of " + selected.ClientId + " was not accepted",
                    error);
            }
        }

        foreach (var watch in watches)
        {
            try
            {
                // Each view's watch is sent separately, so one refusal is logged and the rest are
                // still sent.
                await watch.Send(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception error)
                when (error is RemoteUnavailableException or TimeoutException or RemoteErrorException)
            {
                RemoteLog.Warning(
                    logger,
                    "A Remote view's watch of " + selected.ClientId + " was not accepted again",
                    error);
            }
        }
    }

    /// <summary>
    /// A watch kept alive by its caller and re-sent after a reconnect.
    /// </summary>
    private sealed class Kept : IAsyncDisposable
    {
        private readonly RemoteControl owner;
        private readonly Func<Task>? end;

        public Kept(RemoteControl owner, Func<CancellationToken, Task> send, Func<Task>? end)
        {
            this.owner = owner;
            this.end = end;
            Send = send;
        }

        /// <summary>
        /// Gets the watch sent again after a reconnect.
        /// </summary>
        public Func<CancellationToken, Task> Send { get; }

        public async ValueTask DisposeAsync()
        {
            bool removed;
            lock (owner.gate)
            {
                // Only the first dispose, and only for a watch still listed, sends the end; a
                // second dispose or one after SelectAsync or Dispose cleared the list sends
                // nothing.
                removed = owner.kept.Remove(this);
            }

            if (!removed || end is null)
            {
                return;
            }

            try
            {
                await end().ConfigureAwait(false);
            }
            catch (Exception error)
                when (error is RemoteUnavailableException or TimeoutException or RemoteErrorException)
            {
                // The owner stops sending to a connection that is gone anyway.
            }
        }
    }
}
