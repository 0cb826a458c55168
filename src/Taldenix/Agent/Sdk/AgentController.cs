/*
 * Defines immutable records: status-plus-diagnostic results for steering, stopping and compacting
 * a session, two ways to name a fork point, and a stored model message tagged with its owner and
 * execution identity.
 */
using System.Text.Json.Serialization;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Sdk;

public sealed record SteerResult(SteerStatus Status, string? Diagnostic = null);

public sealed record SessionStopResult(
    SessionStopStatus Status,
    string? Diagnostic = null);

public sealed record SessionCompactionResult(
    SessionCompactionStatus Status,
    Guid? OperationId,
    Guid? ExecutionContextId,
    string? Diagnostic = null);

/// <summary>
/// Serialized with a "kind" property whose value, "stored-checkpoint" or "native-context", picks
/// the subtype when the JSON is read back.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(StoredCheckpointFork), "stored-checkpoint")]
[JsonDerivedType(typeof(NativeContextFork), "native-context")]
public abstract record ForkPoint;

public sealed record StoredCheckpointFork(Guid CheckpointId) : ForkPoint;

public sealed record NativeContextFork(
    Guid ExecutionContextId,
    string? BoundaryId = null) : ForkPoint;

/// <summary>
/// Only the execution context id is required; every connection, provider, model and turn identifier
/// may be null.
/// </summary>
public sealed record ResponseExecutionIdentity(
    Guid ExecutionContextId,
    string? ConnectionId,
    string? ProviderId,
    string? ModelId,
    string? LlmSessionId,
    string? LlmThreadId,
    string? LlmTurnId,
    string? LlmItemId,
    string? ProviderResponseId);

public sealed record StoredModelResponse(
    Guid Id,
    ConversationOwner Owner,
    ResponseExecutionIdentity Execution,
    LlmChatMessage Message);
