using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>What starting a task on a destination gave: its id always, and the session or the error.</summary>
internal sealed record RemoteTaskStartResult(Guid TaskId, Guid? SessionId, string? Error);

// Starting a task: the origin records it and asks the destination; the destination queues the
// prompt in a session and records what predates it, so SessionChangedAsync can tell its result.
internal sealed partial class RemoteTasks
{
    public async Task<RemoteTaskStartResult> StartRemoteAsync(RelayClientInfo destination, Guid projectId,
        Guid? sessionId, string prompt, Guid origin, IReadOnlyList<Guid> uploads, CancellationToken cancellationToken)
    {
        var taskId = Guid.NewGuid();
        // Recorded before the request, so events that overtake the acceptance find their task.
        await RunAsync(() => SaveAsync(new RemoteTaskRecord
        {
            TaskId = taskId, Role = "origin", PeerClientId = destination.ClientId, PeerName = destination.Name,
            ProjectId = projectId, SessionId = sessionId, OriginSessionId = origin, State = "starting",
        })).ConfigureAwait(false);
        try
        {
            var accepted = (await link.RequestAsync(destination.ClientId, RemoteMessageTypes.TaskStart,
                    new RemoteTaskStart(taskId, projectId, sessionId, prompt, name, uploads), cancellationToken)
                .ConfigureAwait(false)).Expect(RemoteMessageTypes.TaskAccepted).Read<RemoteTaskAccepted>();
            await RunAsync(() => SetOriginStateAsync(taskId, "running", accepted.SessionId)).ConfigureAwait(false);
            return new(taskId, accepted.SessionId, null);
        }
        catch (Exception error) when (error is RemoteErrorException or RemoteUnavailableException or TimeoutException)
        {
            await RunAsync(() => SetOriginStateAsync(taskId, "failed", null)).ConfigureAwait(false);
            return new(taskId, null, error is TimeoutException ? destination.Name + " did not answer." : error.Message);
        }
    }

    async Task StartTaskAsync(string from, RemoteMessage message)
    {
        var cancellationToken = lifetime.Token;
        var start = message.Read<RemoteTaskStart>();
        var record = new RemoteTaskRecord
        {
            TaskId = start.TaskId, Role = "destination", PeerClientId = from, PeerName = start.OriginName,
            ProjectId = start.ProjectId, SessionId = start.SessionId, State = "starting",
        };
        await SaveAsync(record).ConfigureAwait(false);
        try
        {
            var session = start.SessionId is { } id
                ? await sessions.GetSessionAsync(id, cancellationToken).ConfigureAwait(false)
                    ?? throw new KeyNotFoundException($"The session {id} does not exist on {name}.")
                : await sessions.CreateSessionAsync(start.ProjectId, cancellationToken).ConfigureAwait(false);
            // What predates the task: the last transcript entry, the prompts already queued and
            // an error already shown.
            var last = await sessions.ReadTranscriptAsync(new ConversationOwner(session.Id),
                new TranscriptPage(null, 1) { NewestFirst = true }, cancellationToken).ConfigureAwait(false);
            var queued = await prompts.ListAsync(cancellationToken).ConfigureAwait(false);
            earlier[start.TaskId] = [.. queued.Where(prompt => prompt.Prompt.SessionId == session.Id).Select(prompt => prompt.Id)];
            asked[start.TaskId] = [];
            var promptId = await files.SendAsync(from, session.Id, start.UploadIds, RemoteDestination.SendWorkspaceWait,
                placed => sends.SendAsync(session.Id, start.Prompt, placed, cancellationToken), cancellationToken).ConfigureAwait(false);
            var after = await sessions.GetSessionAsync(session.Id, cancellationToken).ConfigureAwait(false) ?? session;
            await SaveAsync(record with
            {
                SessionId = session.Id, PromptId = promptId, QueueRevision = after.Queue.Revision,
                StartSequence = last.Entries.Count == 0 ? 0 : last.Entries[0].Sequence,
                ErrorAtStart = session.Runtime?.Error, State = "running",
            }).ConfigureAwait(false);
            await ReplyAsync(from, message, RemoteMessageTypes.TaskAccepted, new RemoteTaskAccepted(start.TaskId, session.Id)).ConfigureAwait(false);
        }
        catch (Exception error) when (error is KeyNotFoundException or ArgumentException or InvalidOperationException)
        {
            tasks.Remove(start.TaskId);
            earlier.Remove(start.TaskId);
            asked.Remove(start.TaskId);
            await store.DeleteAsync(start.TaskId, cancellationToken).ConfigureAwait(false);
            await FailAsync(from, message, error is KeyNotFoundException ? "not_found" : "invalid", error.Message).ConfigureAwait(false);
        }
    }
}
