namespace Taldenix.Agent.Host.Core.Session;

/// <summary>One atomic claim against a conversation's durable queue.</summary>
public sealed record StoredPromptClaim(
    StoredPromptInput Input,
    Guid ClaimId,
    Guid RunId,
    string LlmTurnId);
