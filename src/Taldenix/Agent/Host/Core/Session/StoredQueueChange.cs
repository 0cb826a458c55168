namespace Taldenix.Agent.Host.Core.Session;

using Taldenix.Agent.Sdk;

/// <summary>Owner-tagged queue mutation result.</summary>
public sealed record StoredQueueChange<T>(
    ConversationOwner Owner,
    T Value,
    StoredPromptQueueSnapshot Queue);
