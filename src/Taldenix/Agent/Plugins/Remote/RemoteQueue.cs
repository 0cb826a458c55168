using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Takes messages to remove from a session and messages to edit back out of one. Both take a
/// message out of the queue on this device, which is what a member of the project means by fixing what
/// they said.
///
/// <para>
/// An edit is held rather than answered at once. Opening it removes the message from the queue, so a
/// member watching the queue would see it vanish before they have finished writing, with nothing to say
/// why. The remote app shows them that it is being edited, over the <c>queue.editing</c> the holder
/// answers with. The hold is taken from the device naming it rather than from its request, because that
/// is the identity every later step checks against; a device whose connection drops without saying so
/// would otherwise leave the message out for good, and
/// <see cref="OnClientsChanged"/> returns it when the link says the holder has gone.
/// </para>
/// </summary>
internal sealed class RemoteQueue : IAsyncDisposable
{
    /// <summary>The task types this queue takes.</summary>
    private static readonly HashSet<string> Types = new(StringComparer.Ordinal)
    {
        "queue.remove", "queue.edit",
    };

    /// <summary>
    /// What a device is told when the message is already held for editing by another device.
    /// </summary>
    internal const string EditedElsewhereRefusal =
        "This message is being edited on another device.";

    /// <summary>Where messages are taken from and put back.</summary>
    private readonly IPersonSends sends;

    /// <summary>The open line, which names who is watching the queue when one of them goes.</summary>
    private readonly RemoteLink link;

    /// <summary>The log that says when a held edit could not be released from the session.</summary>
    private readonly ILogger logger;

    /// <summary>Guards <see cref="holds"/>, taken from the relay's receive loop and its teardown.</summary>
    private readonly object gate = new();

    /// <summary>
    /// The edits this queue is holding, keyed by the device and the message. The key takes the sender
    /// from the relay rather than from the body, so one device cannot end an edit another began.
    /// </summary>
    private readonly Dictionary<(string From, Guid SessionId, Guid PromptId), Guid> holds = new();

    /// <summary>Reports whether a task type is handled here.</summary>
    public static bool Handles(string type) => Types.Contains(type);

    /// <summary>Holds the queue the messages are taken from and built with nothing identified yet.</summary>
    /// <param name="sends">Where messages are taken from and put back.</param>
    /// <param name="link">The open line, watched for a device going away while holding an edit.</param>
    /// <param name="logger">Where a hold that could not be released is written.</param>
    public RemoteQueue(IPersonSends sends, RemoteLink link, ILogger logger)
    {
        this.sends = sends;
        this.link = link;
        this.logger = logger;
    }

    /// <summary>Watches the line for a device going away while it holds an edit.</summary>
    public void Start() => link.ClientsChanged += OnClientsChanged;

    /// <summary>Carries one queue change out.</summary>
    /// <param name="from">The device the request came from, which is the whole access check.</param>
    /// <param name="message">The request, carrying what to take out and where it goes.</param>
    /// <param name="cancellationToken">Ended when the line closes.</param>
    /// <returns>A task that completes when the change has been carried out and answered.</returns>
    /// <exception cref="ArgumentException">The task type is not a queue task.</exception>
    /// <exception cref="InvalidOperationException">An edit is open on the message from another device.</exception>
    public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        if (message.Type == "queue.remove")
        {
            RemoteQueueRemove request = message.Read<RemoteQueueRemove>();
            await sends.RemoveQueuedAsync(request.SessionId, request.PromptId, cancellationToken)
                .ConfigureAwait(false);
            await ReplyAsync(from, message, "ok", RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
            return;
        }

        RemoteQueueEdit edit = message.Read<RemoteQueueEdit>();
        (string From, Guid SessionId, Guid PromptId) key = (from, edit.SessionId, edit.PromptId);
        switch (edit.Action)
        {
            case "begin":
                bool holding;
                // Only the check is made under the lock; the call to the session runs outside it,
                // so the gate is never held across an await.
                lock (gate)
                    holding = holds.ContainsKey(key);
                // A second begin from the device already holding the message skips the session and
                // is answered with queue.editing again, so a repeated begin never opens a second
                // edit.
                if (!holding)
                {
                    QueuedEditStart start = await sends.BeginQueuedEditAsync(
                        edit.SessionId, edit.PromptId, cancellationToken).ConfigureAwait(false);
                    switch (start.Status)
                    {
                        // A message that has left the queue is answered with an error, not thrown,
                        // and no hold is recorded for it.
                        case QueuedEditStatus.NotWaiting:
                            await ReplyAsync(from, message, "error",
                                new RemoteError("already_closed",
                                    "The message is no longer waiting."), cancellationToken).ConfigureAwait(false);
                            return;
                        case QueuedEditStatus.EditedElsewhere:
                            // Thrown rather than answered: the caller turns this into the refusal
                            // the other device sees, and nothing is recorded here.
                            throw new InvalidOperationException(EditedElsewhereRefusal);
                        default:
                            // A status other than the two above must carry an edit id; without one
                            // the hold is not recorded and the request fails.
                            lock (gate)
                                holds[key] = start.EditId ?? throw new InvalidOperationException(
                                    "The queue held the message without an edit id.");
                            break;
                    }
                }
                await ReplyAsync(from, message, "queue.editing",
                    RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
                break;
            case "save":
            {
                // Only the device holding the hold may make this change, so a query that neither names a
                // device nor holds an edit is refused here: it could otherwise write over someone else's.
                Guid? editId = Take(key);
                // The hold is taken off before the save runs, so a save that fails still ends the
                // hold on this side; a device without a hold gets holdEnded and the session is
                // never asked.
                QueuedEditSaveStatus saved = editId is { } held
                    ? await sends.SaveQueuedEditAsync(edit.SessionId, edit.PromptId, held,
                        edit.Text ?? string.Empty, edit.Kept ?? [], cancellationToken).ConfigureAwait(false)
                    : QueuedEditSaveStatus.HoldEnded;
                // Any status other than Saved or NotWaiting is reported as holdEnded.
                string outcome = saved switch
                {
                    QueuedEditSaveStatus.Saved => "saved",
                    QueuedEditSaveStatus.NotWaiting => "notWaiting",
                    _ => "holdEnded",
                };
                await ReplyAsync(from, message, "queue.saved",
                    new RemoteQueueSaved(outcome), cancellationToken).ConfigureAwait(false);
                break;
            }
            case "cancel":
            {
                // Only the device that opened the hold takes it off, and only once: a second cancel is
                // an acknowledgement rather than a message going back into the queue a second time.
                Guid? editId = Take(key);
                // Only a hold this device owned is cancelled in the session; without one the
                // device is still answered with ok.
                if (editId is { } draft)
                    await sends.CancelQueuedEditAsync(edit.SessionId, edit.PromptId, draft,
                        cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "ok", RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
                break;
            }
            default:
                // An action other than begin, save or cancel falls through to here and is thrown.
                throw new ArgumentException(
                    $"{edit.Action} is not a queue edit: use begin, save or cancel.");
        }
    }

    /// <summary>Releases any hold still open when the Remote slot goes away.</summary>
    public async ValueTask DisposeAsync()
    {
        // Unsubscribed first, so a late client change cannot race the teardown for the same holds.
        link.ClientsChanged -= OnClientsChanged;
        KeyValuePair<(string From, Guid SessionId, Guid PromptId), Guid>[] held;
        lock (gate)
        {
            // Copied and cleared under the lock, then released outside it, so no cancel runs while
            // the gate is held.
            held = holds.ToArray();
            holds.Clear();
        }
        await ReleaseAsync(held).ConfigureAwait(false);
    }

    /// <summary>Takes a device's hold on a message off the list.</summary>
    /// <param name="key">The device and the message, as Begin names them.</param>
    /// <returns>The hold's identity, or nothing when no hold of theirs is open.</returns>
    private Guid? Take((string From, Guid SessionId, Guid PromptId) key)
    {
        lock (gate)
            return holds.Remove(key, out Guid editId) ? editId : null;
    }

    /// <summary>Returns the holds of devices that have left the line.</summary>
    /// <remarks>
    /// A device that goes away without taking its edit off asks for nothing more, so the names still on
    /// the line are the test rather than a timeout.
    /// </remarks>
    private void OnClientsChanged()
    {
        HashSet<string> connected = [];
        // A set of the ids on the line now; a hold whose device is not among them is treated as
        // abandoned.
        foreach (string client in link.Clients.Select(client => client.ClientId))
            connected.Add(client);
        KeyValuePair<(string From, Guid SessionId, Guid PromptId), Guid>[] released;
        lock (gate)
        {
            // Chosen and removed in one lock, so a save or cancel from the same device either
            // takes the hold first or finds it gone, never both.
            released = holds.Where(hold => !connected.Contains(hold.Key.From)).ToArray();
            foreach (KeyValuePair<(string From, Guid SessionId, Guid PromptId), Guid> hold in released)
                holds.Remove(hold.Key);
        }
        // Not awaited: the handler is synchronous, and ReleaseAsync catches its own failures, so
        // nothing is left unobserved.
        if (released.Length > 0)
            _ = ReleaseAsync(released);
    }

    /// <summary>Puts back each edit whose holder has gone without ending it.</summary>
    /// <param name="released">The session and the open edit standing in it.</param>
    private async Task ReleaseAsync(IEnumerable<KeyValuePair<(string From, Guid SessionId, Guid PromptId), Guid>> released)
    {
        foreach (KeyValuePair<(string From, Guid SessionId, Guid PromptId), Guid> hold in released)
        {
            // Each hold is released on its own, so one failed cancel does not leave the rest out
            // of the queue.
            try
            {
                // No token: the release must still reach the session while the line that would end
                // it is closing.
                await sends.CancelQueuedEditAsync(
                    hold.Key.SessionId, hold.Key.PromptId, hold.Value, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                RemoteLog.Warning(
                    logger, $"The Remote hold of {hold.Key.PromptId} for {hold.Key.From} was not released",
                    ex);
            }
        }
    }

    /// <summary>Sends an answer back to the device that asked.</summary>
    /// <param name="to">The device the relay hands it to, which is all that reaches them.</param>
    /// <param name="request">The message answered, which it names so the answer reaches the right screen.</param>
    /// <param name="type">The task type of the answer.</param>
    /// <param name="body">The body of the answer.</param>
    /// <param name="cancellationToken">Ended when the line closes.</param>
    private Task ReplyAsync(string to, RemoteMessage request, string type, object body,
        CancellationToken cancellationToken) =>
        link.SendAsync(to, type, body, request.Id, cancellationToken);
}
