namespace Taldenix.Agent.Host.Core.Session;

using Taldenix.Agent.Sdk;

/// <summary>Queue entry exported by the session host for app presentation.</summary>
public sealed record StoredQueuedPrompt(
    StoredPromptInput Input,
    PromptState State,
    Guid? ClaimId);
