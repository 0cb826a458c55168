using System.Collections.Immutable;

namespace Taldenix.Agent.Plugin;

public interface IPromptQueue
{
    /// <summary>
    /// A single conversation's live queue:
    /// waiting first in send order (the turn about to run led by the message being held for an edit),
    /// then the ask-answer asks per request, then one standing card for what the agent is running,
    /// then conditions as yet open, then person conditions, then the host's standing
    /// cards (the trigger gutters of the scheduler and the matches).
    /// Order within each group follows the queue's own arrival order.
    /// </summary>
    Task<ImmutableArray<QueuedPrompt>> ListAsync( CancellationToken cancellationToken = default );

    /// <summary>
    /// Wakes the callback with the conversation's queue, on connect and on every change of what
    /// it holds. Close to the card-count events, but closeable from a plugin's own callback.
    /// </summary>
    ValueTask<IAsyncDisposable> SubscribeAsync(
        Func<ImmutableArray<QueuedPrompt>, CancellationToken, ValueTask> changed,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Sends the answer to a waiting card that belongs to this plugin,
    /// as a condition met for one waiting and an ask handed over its options, and says whether it went through.
    /// False at once when the card is not one of theirs. A card already printed can still lose the race to
    /// whatever a cancelled hold's event sent, which this cannot be asked for ahead of.
    /// </summary>
    Task<bool> AnswerAsync( Guid promptId, PromptReply reply, CancellationToken cancellationToken = default );

    /// <summary>
    /// Dismisses a card this plugin declared, at once the turn it guards completes, and says
    /// whether it went through; false at once when the card is not one of theirs. A card already
    /// printed can still be left standing if the turn completed in the meantime.
    /// </summary>
    Task<bool> DismissAsync( Guid promptId, CancellationToken cancellationToken = default );

    /// <summary>
    /// Supplies the card a reply goes through for a declared card that nothing else supplies it for,
    /// as its owner's own card, yet with nothing behind it for its owner to listen out for:
    /// withdraw the card, or its reply or dismissal, and the queue seeds again from whatever the
    /// source itself still declares. Presenting the card is the caller's own, this only says what
    /// it does once someone acts on it. Two supplies for one card fail at this short of that
    /// attaching, not when that source next reports it.
    /// </summary>
    IAsyncDisposable SetOwned( QueuedPrompt card,
        Func<PromptReply, CancellationToken, Task> answer, Func<CancellationToken, Task> dismiss );
}
