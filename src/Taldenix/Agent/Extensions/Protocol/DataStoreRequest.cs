using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Request for a conversation or spawned-run data-store directory.</summary>
public sealed record DataStoreRequest(ConversationOwner Owner);
