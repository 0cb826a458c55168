using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Framework-owned full RPC tool result.
/// </summary>
public sealed record StoredToolResult(
    Guid Id,
    ConversationOwner Owner,
    Guid RunId,
    string InvocationId,
    ToolExecutionDisposition Disposition,
    AgentToolResult Result,
    IReadOnlyList<ToolContentOmission> OmittedContent,
    ToolOrigin Origin);

/// <summary>
/// Pairs a stored tool result with the conversation turn it was recorded in, so callers get both
/// from one value.
/// </summary>
public sealed record RecordedToolResult(
    StoredToolResult Result,
    StoredTurn Turn);

/// <summary>
/// Durable execution/destination eligibility for one projection. Engine identity
/// is deliberately represented by the ordinary ModelRoute slots.
/// </summary>
public sealed record ToolProjectionDestination(
    Guid ExecutionContextId,
    ModelRoute Route,
    string? RequestId = null);

/// <summary>
/// One place a stored tool result is shown; ToolResultId names the StoredToolResult it projects.
/// </summary>
public sealed record StoredToolProjection(
    Guid Id,
    Guid ToolResultId,
    ToolProjectionDestination Destination,
    ToolResultProjection Projection,
    IReadOnlyList<ToolContentOmission> OmittedContent);
