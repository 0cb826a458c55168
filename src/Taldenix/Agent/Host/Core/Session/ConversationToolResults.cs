/*
 * Hands tool-result reads for one conversation owner to the session store, passing the owner fixed
 * at construction along with each requested result id.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

// The host owns the session-store connection, so the iteration handle stays declarative.
public sealed class ConversationToolResults : IConversationToolResults
{
    private readonly ISessionStore store;
    private readonly ConversationOwner owner;

    public ConversationToolResults(ISessionStore store, ConversationOwner owner)
    {
        this.store = store;
        this.owner = owner;
    }

    /// <summary>
    /// Callers supply only the id, so a read cannot name another owner.
    /// </summary>
    public Task<StoredToolResult> ReadAsync(
        Guid resultId,
        CancellationToken cancellationToken = default) =>
        this.store.ReadToolResultAsync(this.owner, resultId, cancellationToken);
}
