namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// Base type for the agent's internal progress signals, each tied to the run it belongs to.
/// </summary>
public abstract record AgentActivity(Guid RunId);

/// <summary>
/// A progress snapshot for an in-flight response item; <see cref="Text"/> is the cumulative response text so far.
/// </summary>
public sealed record AgentRuntimeProgress(Guid RunId, string ItemId, string Text) : AgentActivity(RunId);

/// <summary>
/// A retry was scheduled for the response item <see cref="ItemId"/>; <see cref="NextAttempt"/> and
/// <see cref="Delay"/> describe it when known.
/// </summary>
public sealed record AgentResponseRecovery(Guid RunId, string ItemId, int? NextAttempt, TimeSpan? Delay) : AgentActivity(RunId);

/// <summary>
/// A text delta for an in-flight response item.
/// </summary>
public sealed record AgentTextDelta(Guid RunId, string ItemId, string Delta) : AgentActivity(RunId);

/// <summary>
/// A reasoning/status delta for an in-flight response item.
/// </summary>
public sealed record AgentReasoningDelta(Guid RunId, string ItemId, string Delta) : AgentActivity(RunId);

/// <summary>
/// Announces a tool call; CallId links it to the matching AgentToolEnded, and Arguments may be
/// null.
/// </summary>
public sealed record AgentToolStarted(
    Guid RunId,
    string CallId,
    string Name,
    string? Arguments,
    string? DisplayName = null) : AgentActivity(RunId);

/// <summary>
/// Ends the tool call with the same CallId; a null Success means the outcome is unknown, not
/// failed.
/// </summary>
public sealed record AgentToolEnded(Guid RunId, string CallId, bool? Success) : AgentActivity(RunId);
