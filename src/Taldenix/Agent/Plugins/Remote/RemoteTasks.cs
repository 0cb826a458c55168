/*
 * Runs remote tasks in both directions: a destination runs a task in one of its own sessions and
 * streams numbered events back, and an origin mirrors those events into its own records, session
 * and prompt mirror. Link messages, session changes and prompt-queue changes are only posted onto
 * a single-reader work channel, and one loop runs every step in turn, so the task dictionaries are
 * never touched concurrently. A destination appends each event to Pending, saves it, then sends
 * it; cumulative acknowledgements trim Pending, and a finished task is deleted once nothing is
 * pending. StartAsync must run before use, and DisposeAsync stops new work before draining the
 * loop.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.OAuthBroker.Client;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote;

// Serial owner of tasks on both sides. The destination repeats every event until an
// acknowledgement reaches its storage. The origin acknowledges each sequence only after a
// durable mirror write.

internal sealed partial class RemoteTasks : IAsyncDisposable
{
    ISessionManager sessions;
    IPersonSends sends;
    IPromptQueue prompts;
    RemoteFiles files;
    RemoteTaskStore store;
    RemoteLink link;
    RemoteMirror mirror;
    string name;
    ILogger logger;
    const int ReplyPage = 50;
    /// <summary>
    /// Work queue for the serial loop: Post enqueues without waiting, while RunAsync enqueues and
    /// lets the caller await the step's result.
    /// </summary>
    readonly Channel<Func<Task>> work = Channel.CreateUnbounded<Func<Task>>(new UnboundedChannelOptions { SingleReader = true });
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Both origin and destination records, keyed by TaskId; SaveAsync keeps this and the store in
    /// step.
    /// </summary>
    readonly Dictionary<Guid, RemoteTaskRecord> tasks = [];
    /// <summary>
    /// Per running destination task, the ids of prompts already in its session's queue that must
    /// not be forwarded as questions.
    /// </summary>
    readonly Dictionary<Guid, HashSet<Guid>> earlier = [];
    /// <summary>
    /// Per running destination task, the prompts forwarded as questions and not yet reported as
    /// answered, keyed by queue prompt id.
    /// </summary>
    readonly Dictionary<Guid, Dictionary<Guid, RemotePrompt>> asked = [];
    Task loop;
    IPluginRegistration sessionChanges;
    IAsyncDisposable promptChanges;

    public RemoteTasks(ISessionManager sessions, IPersonSends sends, IPromptQueue prompts,
        RemoteFiles files, RemoteTaskStore store, RemoteLink link, RemoteMirror mirror,
        string name, ILogger logger)
    {
        this.sessions = sessions;
        this.sends = sends;
        this.prompts = prompts;
        this.files = files;
        this.store = store;
        this.link = link;
        this.mirror = mirror;
        this.name = name;
        this.logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The loop is started with CancellationToken.None, so it ends only when DisposeAsync
        // completes the channel, and it must be running before the RunAsync call below can finish.
        loop = Task.Run(RunLoopAsync, CancellationToken.None);
        link.Received += OnReceivedAsync;
        link.ClientOnline += OnClientOnlineAsync;
        link.Connected += OnConnectedAsync;
        sessionChanges = await sessions.SubscribeSessionsAsync(
            (change, _) =>
            {
                // Callbacks only post work and return at once, so a slow task step never holds up
                // the subscription source.
                Post(() => SessionChangedAsync(change.Session));
                return ValueTask.CompletedTask;
            },
            cancellationToken).ConfigureAwait(false);
        promptChanges = await prompts.SubscribeAsync(
            (queue, _) =>
            {
                Post(() => PromptsChangedAsync(queue));
                return ValueTask.CompletedTask;
            },
            cancellationToken).ConfigureAwait(false);
        // Loading runs on the loop like any other step, and its exceptions reach the caller of
        // StartAsync.
        await RunAsync(LoadAsync).ConfigureAwait(false);
    }

    /// <summary>
    /// Handlers and subscriptions are detached first so nothing new is posted; cancelling lifetime
    /// then makes queued and running steps stop, and completing the writer lets the loop drain and
    /// exit.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        link.Received -= OnReceivedAsync;
        link.ClientOnline -= OnClientOnlineAsync;
        link.Connected -= OnConnectedAsync;
        if (sessionChanges is not null) await sessionChanges.DisposeAsync().ConfigureAwait(false);
        if (promptChanges is not null) await promptChanges.DisposeAsync().ConfigureAwait(false);
        await lifetime.CancelAsync().ConfigureAwait(false);
        work.Writer.TryComplete();
        if (loop is not null) await loop.ConfigureAwait(false);
        lifetime.Dispose();
    }

    /// <summary>
    /// Destination records are never returned: the result is null unless a record exists with Role
    /// "origin".
    /// </summary>
    public Task<RemoteTaskRecord> ReadAsync(Guid taskId)
        => RunAsync(() => Task.FromResult(
            tasks.GetValueOrDefault(taskId) is { Role: "origin" } record ? record : null));

    /// <summary>
    /// Returns "answered", "already_closed", "unsupported_kind" or "unavailable"; an unknown task
    /// throws, and a peer "invalid" error becomes an ArgumentException on answers. The local record
    /// is not changed here: the matching "answered" event arrives later from the destination.
    /// </summary>
    public async Task<string> AnswerAsync(Guid taskId, Guid promptId,
        IReadOnlyList<RemoteAnswer> answers, CancellationToken cancellationToken)
    {
        var record = await ReadAsync(taskId).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"No remote task {taskId} was started here.");
        // The record is read through the loop, but the open questions are computed here on the
        // returned record.
        var prompt = OpenQuestions(record).FirstOrDefault(prompt => prompt.Id == promptId);
        if (prompt is null) return "already_closed";
        if (prompt.Kind != "ask") return "unsupported_kind";
        try
        {
            var reply = await link.RequestAsync(record.PeerClientId, "prompt.answer",
                new RemotePromptAnswer(promptId, new RemoteReply("ask") { Answers = answers }),
                cancellationToken).ConfigureAwait(false);
            reply.Expect("ok");
            return "answered";
        }
        catch (RemoteErrorException error) when (error.Code == "already_closed")
        {
            return "already_closed";
        }
        catch (RemoteErrorException error) when (error.Code == "invalid")
        {
            throw new ArgumentException(error.Message, nameof(answers), error);
        }
        catch (Exception error) when (error is RemoteUnavailableException or TimeoutException or RemoteErrorException)
        {
            return "unavailable";
        }
    }

    /// <summary>
    /// Replays Delivered in order: a "question" opens its prompt id and a later "answered" closes
    /// it, so question A, question B, answered A leaves only B. Other kinds are ignored, and a
    /// terminal record has none.
    /// </summary>
    internal static IEnumerable<RemotePrompt> OpenQuestions(RemoteTaskRecord record)
    {
        if (record.Terminal) return [];
        var prompts = new Dictionary<Guid, RemotePrompt>();
        foreach (var item in record.Delivered)
        {
            var prompt = item.Prompt;
            if (prompt is null) continue;
            if (item.Kind == "question") prompts[prompt.Id] = prompt;
            else if (item.Kind == "answered") prompts.Remove(prompt.Id);
        }
        return prompts.Values;
    }

    Task OnReceivedAsync(string from, RemoteMessage message)
    {
        // Messages with ReplyTo are replies to a request such as the one in AnswerAsync, so they
        // are not task traffic.
        if (message.ReplyTo is not null) return Task.CompletedTask;
        switch (message.Type)
        {
            case "task.start":
                Post(() => StartTaskAsync(from, message));
                break;
            case "task.ack":
                {
                    // The payload is read here, before posting, so the queued step holds a typed
                    // value; unknown message types fall through and are ignored.
                    var ack = message.Read<RemoteTaskAck>();
                    Post(() => AcknowledgeAsync(from, ack));
                    break;
                }
            case "task.event":
                {
                    var item = message.Read<RemoteTaskEvent>();
                    Post(() => ReceiveEventAsync(from, item));
                    break;
                }
        }
        return Task.CompletedTask;
    }

    Task OnClientOnlineAsync(RelayClientInfo client)
    {
        Post(() => ClientOnlineAsync(client));
        return Task.CompletedTask;
    }

    Task OnConnectedAsync()
    {
        // After a reconnect every known client is treated as newly online, so pending events are
        // resent and mirrored prompts held again.
        foreach (var client in link.Clients) Post(() => ClientOnlineAsync(client));
        return Task.CompletedTask;
    }

    async Task LoadAsync()
    {
        var cancellationToken = lifetime.Token;
        foreach (var record in await store.LoadAllAsync(cancellationToken).ConfigureAwait(false))
            tasks[record.TaskId] = record;
        var queue = await prompts.ListAsync(cancellationToken).ConfigureAwait(false);
        // Steps below save records into tasks, so iteration runs over a copy.
        foreach (var record in tasks.Values.ToArray())
        {
            // Origin records only need their open questions held in the mirror again.
            if (record.Role == "origin")
            {
                foreach (var prompt in OpenQuestions(record))
                    mirror.Hold(record.PeerClientId, record.PeerName, RemoteMirror.TaskHolder(record.TaskId), prompt);
                continue;
            }
            // A destination task still "starting" after a reload is closed with a failed event
            // that goes to the origin.
            if (record.State == "starting")
            {
                await AppendAsync(record.TaskId, "failed", $"{name} did not confirm the task.", null).ConfigureAwait(false);
                continue;
            }
            if (record.State != "running") continue;
            if (!record.SessionId.HasValue) continue;
            var session = record.SessionId.Value;
            // Open questions are rebuilt from Pending only, that is from events the origin has not
            // acknowledged.
            var open = new Dictionary<Guid, RemotePrompt>();
            foreach (var item in record.Pending)
            {
                var prompt = item.Prompt;
                if (prompt is null) continue;
                if (item.Kind == "question") open[prompt.Id] = prompt;
                else if (item.Kind == "answered") open.Remove(prompt.Id);
            }
            asked[record.TaskId] = open;
            // Every other prompt already queued for the session counts as earlier, so it is not
            // forwarded again as a new question.
            earlier[record.TaskId] = [.. queue.Where(prompt => prompt.Prompt.SessionId == session && !open.ContainsKey(prompt.Id)).Select(prompt => prompt.Id)];
            // The session is checked once now, so a task that finished while nothing was listening
            // is closed.
            if (await sessions.GetSessionAsync(session, cancellationToken).ConfigureAwait(false) is { } snapshot)
                await SessionChangedAsync(snapshot).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Decides whether a running destination task has ended. While the task's prompt is still
    /// queued, only the run it targets is recorded. Once it left the queue, a still-active run that
    /// is the recorded one (or with none recorded) means wait; a new runtime error fails the task;
    /// otherwise the newest reply completes it.
    /// </summary>
    async Task SessionChangedAsync(SessionSnapshot session)
    {
        foreach (var record in tasks.Values.ToArray())
        {
            if (record.Role != "destination" || record.State != "running") continue;
            if (record.SessionId != session.Id || record.PromptId is not { } promptId) continue;
            // A snapshot older than the revision recorded at start is stale and is ignored.
            if (session.Queue.Revision < record.QueueRevision) continue;
            if (session.Queue.Items.FirstOrDefault(item => item.PromptId == promptId) is { } prompt)
            {
                if (prompt.TargetRunId is not { } targetRun) continue;
                if (targetRun != record.RunId) await SaveAsync(record with { RunId = targetRun }).ConfigureAwait(false);
                continue;
            }
            // Example: RunId R1 was recorded while queued and R1 is still active, so wait; if R2
            // is active instead, R1 has ended and the checks below run.
            if (session.Runtime?.RunId is { } currentRun && (record.RunId is null || record.RunId == currentRun)) continue;
            // An error equal to the one present when the task started belongs to an earlier run,
            // so it is not blamed on this task.
            if (session.Runtime?.Error is { } error && error != record.ErrorAtStart)
            {
                await AppendAsync(record.TaskId, "failed", error, null).ConfigureAwait(false);
                continue;
            }
            var reply = await LastReplyAsync(record).ConfigureAwait(false);
            // The revision recorded at start is the published session view's, which can still
            // predate the enqueue: at that revision a missing prompt with no reply proves nothing.
            if (reply is null && session.Queue.Revision == record.QueueRevision) continue;
            await AppendAsync(record.TaskId, reply is null ? "failed" : "completed",
                reply ?? "The task's message left the queue before it ran.", null).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the transcript newest first, 50 entries a page, back to StartSequence. Returns the
    /// newest assistant text that is not blank, an empty string if only blank assistant entries
    /// came after the start, and null if there were none. Example: start 9, entries 12 assistant
    /// blank, 11 user, 10 assistant "Done" gives "Done".
    /// </summary>
    async Task<string> LastReplyAsync(RemoteTaskRecord record)
    {
        long? before = null;
        var replied = false;
        while (true)
        {
            var page = await sessions.ReadTranscriptAsync(new ConversationOwner(record.SessionId!.Value),
                new TranscriptPage(null, ReplyPage) { NewestFirst = true, BeforeSequence = before },
                lifetime.Token).ConfigureAwait(false);
            foreach (var entry in page.Entries)
            {
                // Entries at or before StartSequence predate the task, so the search stops there.
                if (entry.Sequence <= record.StartSequence) return replied ? string.Empty : null;
                if (entry.Role != "assistant") continue;
                if (!string.IsNullOrWhiteSpace(entry.Text)) return entry.Text;
                replied = true;
            }
            // No further cursor or an empty page ends the search with the same result as reaching
            // the start.
            if (page.NextCursor is not { } next || page.Entries.Count == 0) return replied ? string.Empty : null;
            before = next;
        }
    }

    /// <summary>
    /// Forwards new prompts from a running task's session as question events, and reports forwarded
    /// prompts that left the queue as answered.
    /// </summary>
    async Task PromptsChangedAsync(ImmutableArray<QueuedPrompt> queue)
    {
        Dictionary<Guid, string> names = null;
        foreach (var record in tasks.Values.ToArray())
        {
            if (record.Role != "destination" || record.State != "running" || record.SessionId is not { } session) continue;
            if (!asked.TryGetValue(record.TaskId, out var open)) continue;
            var before = earlier.GetValueOrDefault(record.TaskId) ?? [];
            // Prompts queued under the "taldenix.remote" feature are left out, so they are never
            // forwarded as questions.
            var current = queue.Where(prompt => prompt.Prompt.SessionId == session
                && prompt.FeatureId != "taldenix.remote").ToArray();
            foreach (var prompt in current)
            {
                if (before.Contains(prompt.Id)) continue;
                if (open.ContainsKey(prompt.Id)) continue;
                // Project names are fetched at most once per call, and only when some new prompt
                // needs mapping.
                names ??= (await sessions.ListProjectsAsync(true, lifetime.Token).ConfigureAwait(false))
                    .ToDictionary(project => project.Id, project => project.Name);
                // A prompt that maps to null is not recorded in open, so it is tried again on the
                // next queue change.
                if (RemoteMapping.Prompt(prompt, names) is { } remote)
                {
                    open[prompt.Id] = remote;
                    await AppendAsync(record.TaskId, "question", RemoteMapping.QuestionText(remote), remote).ConfigureAwait(false);
                }
            }
            var shown = current.Select(prompt => prompt.Id).ToHashSet();
            foreach (var (promptId, prompt) in open.Where(pair => !shown.Contains(pair.Key)).ToArray())
            {
                open.Remove(promptId);
                await AppendAsync(record.TaskId, "answered", null, prompt).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Example: NextSequence 4 gives the event sequence 4 and leaves NextSequence at 5. Only
    /// "completed" and "failed" change the state; other kinds keep it.
    /// </summary>
    async Task AppendAsync(Guid taskId, string kind, string text, RemotePrompt prompt)
    {
        var record = tasks[taskId];
        var item = new RemoteTaskEventRecord(record.NextSequence, kind, text, prompt, null);
        record = record with
        {
            NextSequence = record.NextSequence + 1,
            Pending = [.. record.Pending, item],
            State = kind switch
            {
                "completed" => "completed",
                "failed" => "failed",
                _ => record.State,
            },
        };
        // The event is saved before it is sent, so a failed send loses nothing: it stays in
        // Pending until acknowledged.
        await SaveAsync(record).ConfigureAwait(false);
        // A finished task needs no prompt tracking, but its record remains until the origin
        // acknowledges every pending event.
        if (record.Terminal)
        {
            asked.Remove(taskId);
            earlier.Remove(taskId);
        }
        await SendEventAsync(record, item).ConfigureAwait(false);
    }

    async Task SendEventAsync(RemoteTaskRecord record, RemoteTaskEventRecord item)
    {
        // A peer the link does not currently know is skipped; ClientOnlineAsync resends when it
        // appears.
        if (link.Find(record.PeerClientId) is null) return;
        try
        {
            await link.SendAsync(record.PeerClientId, "task.event",
                new RemoteTaskEvent(record.TaskId, item.Sequence, item.Kind, item.Text, item.Prompt),
                null, lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is RemoteUnavailableException or RelayFrameTooLargeException)
        {
            // Durable and retried when the peer reconnects.
            RemoteLog.Warning(logger, $"The Remote task {record.TaskId} event {item.Sequence} was not sent to {record.PeerClientId}", error);
        }
    }

    /// <summary>
    /// Acknowledgements are cumulative: an ack of 5 drops every pending event up to 5. They are
    /// honoured only from the task's own peer and only for destination records.
    /// </summary>
    async Task AcknowledgeAsync(string from, RemoteTaskAck ack)
    {
        if (!tasks.TryGetValue(ack.TaskId, out var record) || record.Role != "destination" || record.PeerClientId != from)
            return;
        var updated = record with
        {
            Pending = [.. record.Pending.Where(item => item.Sequence > ack.Sequence)],
        };
        // A finished task with nothing left pending is removed from memory and from the store.
        if (updated.Terminal && updated.Pending.Count == 0)
        {
            tasks.Remove(updated.TaskId);
            await store.DeleteAsync(updated.TaskId, lifetime.Token).ConfigureAwait(false);
        }
        else
        {
            await SaveAsync(updated).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Origin side of an event; only the task's own peer is accepted.
    /// </summary>
    async Task ReceiveEventAsync(string from, RemoteTaskEvent item)
    {
        if (!tasks.TryGetValue(item.TaskId, out var record) || record.Role != "origin" || record.PeerClientId != from)
            return;
        // Sequences already mirrored are acknowledged again without repeating work.
        var last = record.Delivered.Count == 0 ? 0 : record.Delivered[^1].Sequence;
        // A sequence after a gap is neither mirrored nor acknowledged; the destination keeps it
        // pending and resends it in order.
        if (item.Sequence > last + 1) return;
        // Example: with last 3, sequence 3 is only acknowledged again, 4 is mirrored and then
        // acknowledged, and 6 is dropped.
        if (item.Sequence > last)
        {
            var text = item.Text ?? (item.Prompt is not null ? RemoteMapping.QuestionText(item.Prompt) : string.Empty);
            var message = $"Remote task {item.TaskId} on {record.PeerName}: {item.Kind}." +
                (text.Length > 0 ? " " + text : string.Empty);
            // A failed enqueue is kept on the delivered event rather than thrown, so the event is
            // still saved and acknowledged and later sequences are not held back.
            string queueError = null;
            if (record.OriginSessionId is { } session)
            {
                try
                {
                    await sessions.EnqueuePromptAsync(session,
                        new PromptInput(message, []),
                        lifetime.Token).ConfigureAwait(false);
                }
                catch (Exception error) when (error is KeyNotFoundException or ArgumentException or InvalidOperationException)
                {
                    queueError = $"The event could not be queued to session {session} ({error.GetType().Name}): {error.Message}";
                    RemoteLog.Warning(logger, $"The Remote task {item.TaskId} event {item.Sequence} could not be queued to {session}", error);
                }
            }
            // Any kind other than "completed" or "failed" sets the state to "running".
            record = record with
            {
                State = item.Kind switch
                {
                    "completed" => "completed",
                    "failed" => "failed",
                    _ => "running",
                },
                Delivered = [.. record.Delivered, new RemoteTaskEventRecord(item.Sequence, item.Kind, item.Text, item.Prompt, queueError)],
            };
            await SaveAsync(record).ConfigureAwait(false);
            var holder = RemoteMirror.TaskHolder(item.TaskId);
            // A question is held in the mirror and an answered prompt released, and a finished
            // task releases everything held for it.
            if (item.Kind == "question" && item.Prompt is { } question) mirror.Hold(from, record.PeerName, holder, question);
            if (item.Kind == "answered" && item.Prompt is { } answered) mirror.Release(answered.Id, holder);
            if (record.Terminal) mirror.ReleaseAll(from, holder);
        }
        try
        {
            // A lost acknowledgement is ignored: the destination resends the event, and it is then
            // acknowledged as a duplicate.
            await link.SendAsync(from, "task.ack", new RemoteTaskAck(item.TaskId, item.Sequence), null, lifetime.Token).ConfigureAwait(false);
        }
        catch (RemoteUnavailableException)
        {
        }
    }

    /// <summary>
    /// Destination records resend every pending event in sequence order; origin records hold their
    /// open questions in the mirror again.
    /// </summary>
    async Task ClientOnlineAsync(RelayClientInfo client)
    {
        foreach (var record in tasks.Values.Where(record => record.PeerClientId == client.ClientId).ToArray())
        {
            if (record.Role == "destination")
            {
                foreach (var item in record.Pending) await SendEventAsync(record, item).ConfigureAwait(false);
                continue;
            }
            foreach (var prompt in OpenQuestions(record))
                mirror.Hold(record.PeerClientId, record.PeerName, RemoteMirror.TaskHolder(record.TaskId), prompt);
        }
    }

    async Task SetOriginStateAsync(Guid taskId, string state, Guid? sessionId)
    {
        if (!tasks.TryGetValue(taskId, out var record)) return;
        // The state changes only while the record is "starting", and a null sessionId keeps the
        // existing one.
        await SaveAsync(record with { State = record.State == "starting" ? state : record.State, SessionId = sessionId ?? record.SessionId })
            .ConfigureAwait(false);
    }

    async Task SaveAsync(RemoteTaskRecord record)
    {
        // The in-memory record is replaced before the store write.
        tasks[record.TaskId] = record;
        await store.SaveAsync(record, lifetime.Token).ConfigureAwait(false);
    }

    async Task ReplyAsync(string to, RemoteMessage request, string type, object body)
    {
        try
        {
            // request.Id is sent as the reply's correlation id.
            await link.SendAsync(to, type, body, request.Id, lifetime.Token).ConfigureAwait(false);
        }
        catch (RemoteUnavailableException error)
        {
            RemoteLog.Warning(logger, $"The Remote reply {type} to {to} was not sent", error);
        }
    }

    /// <summary>
    /// Replies with an "error" message carrying the given code and text.
    /// </summary>
    Task FailAsync(string to, RemoteMessage request, string code, string message)
        => ReplyAsync(to, request, "error", new RemoteError(code, message));

    void Post(Func<Task> item)
    {
        // On an unbounded channel TryWrite fails only once the writer is completed, so a post
        // after disposal is dropped silently.
        work.Writer.TryWrite(item);
    }

    Task<bool> RunAsync(Func<Task> item)
        => RunAsync(async () =>
        {
            await item().ConfigureAwait(false);
            return true;
        });

    /// <summary>
    /// The step's result or exception reaches the caller through the completion source;
    /// continuations run asynchronously so a caller's code never runs inline on the loop. After
    /// disposal the task fails with ObjectDisposedException.
    /// </summary>
    Task<T> RunAsync<T>(Func<Task<T>> item)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!work.Writer.TryWrite(async () =>
            {
                try { done.TrySetResult(await item().ConfigureAwait(false)); }
                catch (Exception error) when (error is not OutOfMemoryException) { done.TrySetException(error); }
            })) done.TrySetException(new ObjectDisposedException(nameof(RemoteTasks)));
        return done.Task;
    }

    /// <summary>
    /// Steps run one at a time. Cancellation during disposal is swallowed and other failures are
    /// logged, so one failing step never stops the loop; OutOfMemoryException ends it.
    /// </summary>
    async Task RunLoopAsync()
    {
        await foreach (var item in work.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try { await item().ConfigureAwait(false); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                RemoteLog.Warning(logger, "A Remote task step failed", error);
            }
        }
    }
}
