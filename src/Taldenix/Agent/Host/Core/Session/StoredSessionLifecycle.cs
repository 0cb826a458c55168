/*
 * A stored session's owner, status and revision, plus an optional project-stop owner id.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

public sealed record StoredSessionLifecycle(ConversationOwner Owner, SessionStatus Status, long Revision)
{
    public Guid? ProjectStopOwnerId { get; init; }
}
