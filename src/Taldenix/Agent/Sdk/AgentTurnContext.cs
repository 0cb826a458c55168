/*
 * Bundles the inputs for one agent turn; a separate result record returns optional instructions
 * and a prompt suffix.
 */
using System.Collections.Generic;

namespace Taldenix.Agent.Sdk;

public sealed record AgentUserRequest(
    System.Guid? InputId,
    string Prompt);

public sealed record AgentTurnContext(
    System.Guid ProjectId,
    string Prompt,
    string BaseInstructions,
    string Instructions,
    SessionSnapshot Session,
    BackgroundWorkerSnapshot Worker,
    ConversationOwner Owner)
{
    public required IReadOnlyList<AgentUserRequest> UserRequests { get; init; }
    /// <summary>
    /// Defaults to empty, so an unset tool list reads as no tools rather than null.
    /// </summary>
    public IReadOnlyList<AvailableAgentTool> AvailableTools { get; init; } = [];
}

public sealed record AgentTurnContextResult(string? Instructions = null)
{
    public string? PromptSuffix { get; init; }
}
