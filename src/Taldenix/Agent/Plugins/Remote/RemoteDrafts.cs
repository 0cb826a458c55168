using System.Collections.Concurrent;
using Taldenix.Agent.Remote;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>Performs a connection plugin's editing steps on the agents the
/// connections live at. Draft events are routed to the action that asked, and
/// only when they come from the agent it was asked of, so one session's change
/// can never cross into another's; open actions are read back after a
/// reconnect.</summary>
internal sealed class RemoteDrafts : IDisposable
{
    private readonly RemoteLink link;

    /// <summary>Open action requests awaiting their answer, and where each was
    /// asked — reading back must ask the same agent.</summary>
    private readonly ConcurrentDictionary<Guid, (string Destination, TaskCompletionSource<RemoteConnectionDraft> Done)>
        waiting = new();

    /// <summary>Creates over the operator's connection.</summary>
    public RemoteDrafts(RemoteLink link)
    {
        this.link = link;
        link.Received += OnReceivedAsync;
        link.Connected += OnConnectedAsync;
    }

    /// <summary>One action's answer: the current draft. Fails when the connection
    /// drops or the step fails.</summary>
    public async Task<RemoteConnectionDraft?> RunAsync(string destination, Guid draftId,
        string actionId, CancellationToken cancellationToken)
    {
        var done = new TaskCompletionSource<RemoteConnectionDraft>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Keyed by draft only: a second action on the same draft overwrites the first's entry,
        // leaving the first waiting until it is cancelled.
        waiting[draftId] = (destination, done);
        try
        {
            (await link.RequestAsync(destination, "connection.action",
                new RemoteConnectionActionRun(draftId, actionId), cancellationToken)
                .ConfigureAwait(false)).Expect("ok");
            // The ok only acknowledges the step; the answer comes as a separate draft event.
            return await done.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Removed on every outcome, when still this action's own, so a late draft event finds nothing to complete.
            waiting.TryRemove(KeyValuePair.Create(draftId, (destination, done)));
        }
    }

    /// <summary>Releases the link.</summary>
    public void Dispose()
    {
        link.Received -= OnReceivedAsync;
        link.Connected -= OnConnectedAsync;
        foreach (var wait in waiting.Values)
            wait.Done.TrySetCanceled();
    }

    private Task OnReceivedAsync(string from, RemoteMessage message)
    {
        // Replies are skipped; only unsolicited draft events complete a waiting action.
        if (!message.ReplyTo.HasValue && message.Type == "connection.draft")
        {
            var draft = message.Read<RemoteConnectionDraft>();
            if (draft is not null && waiting.TryGetValue(draft.DraftId, out var wait)
                && wait.Destination == from)
                wait.Done.TrySetResult(draft);
        }
        return Task.CompletedTask;
    }

    private async Task OnConnectedAsync()
    {
        // Read each open draft back from the agent that holds it.
        foreach (var (draftId, (destination, done)) in waiting.ToArray())
            try
            {
                done.TrySetResult(
                    (await link.RequestAsync(destination, "connection.read",
                        new RemoteConnectionDraftRef(draftId))
                        .ConfigureAwait(false)).Expect("connection.draft")
                    .Read<RemoteConnectionDraft>()!);
            }
            catch (Exception ex) when (
                ex is RemoteErrorException or RemoteUnavailableException or TimeoutException)
            {
                // A failed read-back fails that action only; the loop carries on with the others.
                done.TrySetException(ex);
            }
    }
}
