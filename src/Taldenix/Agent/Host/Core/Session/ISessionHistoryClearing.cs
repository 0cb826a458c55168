/*
 * Defines one async operation that takes a conversation owner and a notice string and returns a
 * StoredSession.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

public interface ISessionHistoryClearing
{
    Task<StoredSession> ClearSessionHistoryAsync(ConversationOwner owner, string notice, CancellationToken cancellationToken = default);
}
