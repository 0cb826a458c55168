/*
 * Routes session and worker requests from a paired computer to the session manager and the
 * background-worker service, and sends one reply over the remote link for each request that
 * succeeds. A caller checks Handles first, because HandleAsync throws for any type outside the
 * set. Reading, changing and starting a worker go through ReadAsync, which treats an archived
 * session as missing, while archive, restore, delete and stop pass the id straight through.
 * Replies that describe a session carry a RemoteSessionState built by StateAsync. A failure leaves
 * as an exception whose message is the reason.
 */
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// What a paired computer may do to the Harness's conversations and to the workers they started, answered once.
/// </summary>
internal sealed class RemoteSessionControl
{
    /// <summary>
    /// These names must match the switch cases in HandleAsync. The comparison is ordinal, so
    /// "Session.read" is not handled.
    /// </summary>
    private static readonly HashSet<string> Types = new(StringComparer.Ordinal)
    {
        "session.create",
        "session.read",
        "session.change",
        "session.archive",
        "session.restore",
        "session.delete",
        "session.stop",
        "workers.list",
        "worker.start",
        "worker.stop"
    };

    private readonly ISessionManager _sessions;
    private readonly IBackgroundWorkers _workers;
    /// <summary>
    /// Every reply goes out through this link.
    /// </summary>
    private readonly RemoteLink _link;

    public RemoteSessionControl(ISessionManager sessions, IBackgroundWorkers workers, RemoteLink link)
    {
        _sessions = sessions;
        _workers = workers;
        _link = link;
    }

    public static bool Handles(string type) => Types.Contains(type);

    /// <summary>
    /// Answers one of those requests, or fails with the reason it met. Asking for a session that is not there gets a reason
    /// rather than a blank screen.
    /// </summary>
    public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        // Each case sends exactly one reply or throws, so the paired computer never gets two
        // answers to one request.
        switch (message.Type)
        {
            case "session.create":
                {
                    // The new session is not checked with ReadAsync. Its project id is passed on
                    // as received.
                    var created = await _sessions.CreateSessionAsync(message.Read<RemoteSessionCreate>().ProjectId, cancellationToken).ConfigureAwait(false);
                    await ReplyAsync(from, message, "session", await StateAsync(created, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
                    break;
                }

            case "session.read":
                {
                    // ReadAsync throws KeyNotFoundException for an archived session, so reading
                    // one fails instead of returning its state.
                    var session = await ReadAsync(message.Read<RemoteSessionRef>().SessionId, cancellationToken).ConfigureAwait(false);
                    await ReplyAsync(from, message, "session", await StateAsync(session, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
                    break;
                }

            case "session.change":
                {
                    var snapshot = await ChangeAsync(message.Read<RemoteSessionChange>(), cancellationToken).ConfigureAwait(false);
                    await ReplyAsync(from, message, "session", await StateAsync(snapshot, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
                    break;
                }

            case "session.archive":
                // Archive, restore and delete skip ReadAsync, which lets restore reach a session
                // that is already archived. Each replies "ok" with an empty body.
                await _sessions.ArchiveSessionAsync(message.Read<RemoteSessionRef>().SessionId, cancellationToken).ConfigureAwait(false);
                await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                break;

            case "session.restore":
                await _sessions.RestoreSessionAsync(message.Read<RemoteSessionRef>().SessionId, cancellationToken).ConfigureAwait(false);
                await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                break;

            case "session.delete":
                await _sessions.DeleteSessionAsync(message.Read<RemoteSessionRef>().SessionId, cancellationToken).ConfigureAwait(false);
                await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                break;

            case "session.stop":
                {
                    var stopped = await _sessions.StopAsync(message.Read<RemoteSessionRef>().SessionId, cancellationToken).ConfigureAwait(false);
                    // This reply is also typed "ok", but its body carries the stop status as the
                    // enum name together with the diagnostic.
                    await ReplyAsync(from, message, "ok", new RemoteSessionStopped(stopped.Status.ToString(), stopped.Diagnostic), cancellationToken).ConfigureAwait(false);
                    break;
                }

            case "workers.list":
                {
                    // Archived workers are dropped here, the rest are sorted newest first by
                    // Created, and each is flattened by Worker.
                    var workers = await _workers.ListAsync(new BackgroundWorkerQuery(null, message.Read<RemoteWorkersList>().SessionId, null), cancellationToken).ConfigureAwait(false);
                    await ReplyAsync(
                        from,
                        message,
                        "workers",
                        new RemoteWorkers([.. workers.Where(worker => !worker.Archived).OrderByDescending(worker => worker.Created).Select(Worker)]),
                        cancellationToken).ConfigureAwait(false);
                    break;
                }

            case "worker.start":
                {
                    var start = message.Read<RemoteWorkerStart>();
                    // The check runs on the untrimmed task, and the task is trimmed later. For
                    // example, "  fix tests " is sent as "fix tests", and "   " throws.
                    if (string.IsNullOrWhiteSpace(start.Task))
                    {
                        throw new ArgumentException("A worker needs a task.");
                    }

                    // The result is discarded. The call only makes the request fail when the
                    // session is missing or archived, before any worker starts.
                    await ReadAsync(start.SessionId, cancellationToken).ConfigureAwait(false);
                    // The model route is optional and the outcome is delivered in the app. A blank
                    // name becomes null, and any other name is trimmed.
                    var worker = await _workers.StartAsync(
                        new BackgroundWorkerRequest(
                            start.SessionId,
                            start.Task.Trim(),
                            null,
                            start.Model is { } route ? new ModelRoute(route.ConnectionId, route.ProviderId, route.ModelId) : null,
                            null,
                            null,
                            WorkerOutcomeDelivery.InApp,
                            null,
                            string.IsNullOrWhiteSpace(start.Name) ? null : start.Name.Trim()),
                        cancellationToken).ConfigureAwait(false);
                    await ReplyAsync(from, message, "ok", new RemoteWorkerStarted(worker), cancellationToken).ConfigureAwait(false);
                    break;
                }

            case "worker.stop":
                // The SessionId field of a RemoteSessionRef is passed to the workers' StopAsync.
                await _workers.StopAsync(message.Read<RemoteSessionRef>().SessionId, cancellationToken).ConfigureAwait(false);
                await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                break;

            default:
                throw new ArgumentException($"The request type {message.Type} is not a session request.");
        }
    }

    /// <summary>
    /// What one session says about itself, apart from its transcript.
    /// </summary>
    internal async Task<RemoteSessionState> StateAsync(SessionSnapshot session, CancellationToken cancellationToken) => new(
        session.Id,
        session.ProjectId,
        session.Title,
        session.IsBusy,
        session.RequestedPolicy.Mode.ToString(),
        session.Model is { } route ? new RemoteModelRoute(route.Route.ConnectionId, route.Route.ProviderId, route.Route.ModelId) : null)
    {
        // A session with a SourceSessionId costs one extra listing of its project's sessions.
        // ArchivedForkSource.Find picks the source from that list, and ArchivedSource stays null
        // when nothing matches.
        ArchivedSource = session.SourceSessionId is not null
            ? ArchivedForkSource.Find(session, await _sessions.ListSessionsAsync(session.ProjectId, true, null, cancellationToken).ConfigureAwait(false)) is { } source
                ? new RemoteArchivedSource(source.Id, source.Title)
                : null
            : null
    };

    private async Task<SessionSnapshot> ChangeAsync(RemoteSessionChange change, CancellationToken cancellationToken)
    {
        // The current snapshot supplies the revision, the granted directories and the primary
        // directory that the update carries over.
        var current = await ReadAsync(change.SessionId, cancellationToken).ConfigureAwait(false);
        // A null title passes through as null, but an empty or whitespace title throws. " Notes "
        // is stored as "Notes".
        if (change.Title is not null && string.IsNullOrWhiteSpace(change.Title))
        {
            throw new ArgumentException("A session needs a title.");
        }

        // The update carries the revision seen at read time, not one read again later.
        var update = new SessionUpdate(current.Id, current.Revision) { Title = change.Title?.Trim() };
        update = update with { Model = change.Model is { } route
            ? new ModelSelection(new ModelRoute(route.ConnectionId, route.ProviderId, route.ModelId), null)
            : null };

        // Only the mode is taken from the request. The granted directories and the primary
        // directory are copied from the current snapshot.
        update = update with { Policy = change.Mode is null
            ? null
            : new SessionPolicyEdit(Mode(change.Mode), current.GrantedDirectories) { PrimaryDirectory = current.PrimaryDirectory } };

        // Only the snapshot from the update result is returned, and HandleAsync turns it into the
        // reply state.
        return (await _sessions.UpdateSessionAsync(update, cancellationToken).ConfigureAwait(false)).Snapshot;
    }

    private async Task<SessionSnapshot> ReadAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        var session = await _sessions.GetSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
        // A missing session and an archived one raise the same exception, so the paired computer
        // gets the same reason for both.
        if (session is null || session.Archived)
        {
            throw new KeyNotFoundException("That Harness has no such session.");
        }

        return session;
    }

    /// <summary>
    /// The model label joins the connection id and the model id, so "local" and "m1" become "local
    /// · m1". The end time and the response are reported only once the worker has at least one
    /// turn, and are null before that.
    /// </summary>
    private static RemoteWorker Worker(BackgroundWorkerSnapshot worker) => new(
        worker.Id,
        worker.Name,
        worker.Task,
        worker.Status.ToString(),
        worker.Model.Route.ConnectionId + " · " + worker.Model.Route.ModelId,
        worker.Created,
        worker.Turns.Count > 0 ? worker.Ended : null,
        worker.Turns.Count > 0 ? worker.Outcome?.Response : null);

    private static PermissionMode Mode(string mode)
    {
        // A mode must be in RemotePermissionModes.All and also parse as a PermissionMode with
        // matching case. For example, "readwrite" in lower case fails even when "ReadWrite" is
        // allowed.
        if (!RemotePermissionModes.All.Contains(mode) || !Enum.TryParse<PermissionMode>(mode, ignoreCase: false, out var parsed))
        {
            // The message names the three modes that the paired computer may send.
            throw new ArgumentException($"{mode} is not a permission mode: use ReadOnly, ReadWrite or FullAccess.");
        }

        return parsed;
    }

    /// <summary>
    /// Used by the requests that return nothing beyond their success.
    /// </summary>
    private Task OkAsync(string to, RemoteMessage request, CancellationToken cancellationToken)
        => ReplyAsync(to, request, "ok", RemoteEmpty.Value, cancellationToken);

    /// <summary>
    /// Passing request.Id lets the paired computer match this reply to its request.
    /// </summary>
    private Task ReplyAsync(string to, RemoteMessage request, string type, object body, CancellationToken cancellationToken)
        => _link.SendAsync(to, type, body, request.Id, cancellationToken);
}

/// <summary>
/// Pairs a flag saying whether something was removed with an optional worker.
/// </summary>
internal sealed record RemoteSessionOutcome(bool Removed, RemoteWorker? Worker);
