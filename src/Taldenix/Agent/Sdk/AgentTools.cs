/*
 * Defines the per-invocation context handed to agent tools, the operations a tool can declare, and
 * the outcome of checking them. Operations are either a path with an asserted effect or a process
 * launch, and serialize polymorphically. A refusal can be raised as an exception that carries its
 * decision, and tools in the context are described by provider, plugin, source and effect.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Immutable context for one tool invocation.
/// </summary>
public sealed record AgentToolExecutionContext(
    ConversationOwner Owner,
    Guid RunId,
    string InvocationId,
    Guid ProjectId,
    Guid? OriginatingSessionId,
    IFileScope Files,
    ExecutionPolicy Policy,
    IProcessAccess Processes,
    IToolProgressReporter Progress)
{
    /// <summary>
    /// Defaults to an empty array, so it is non-null unless an initializer sets it otherwise.
    /// </summary>
    public IReadOnlyList<AvailableAgentTool> AvailableTools { get; init; } =
        Array.Empty<AvailableAgentTool>();
    /// <summary>
    /// Being required, every object creation expression must set this property or it fails to
    /// compile.
    /// </summary>
    public required IToolOperationPolicy OperationPolicy { get; init; }
}

/// <summary>
/// JSON carries a "kind" property, "path" or "process", which System.Text.Json uses to choose the
/// derived record on deserialization.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(PathOperation), "path")]
[JsonDerivedType(typeof(ProcessOperation), "process")]
public abstract record ToolOperationIntent;

/// <summary>An operation on a path with the effect it asserts.</summary>
public sealed record PathOperation(string Path, ToolEffect Effect) : ToolOperationIntent;

/// <summary>A request to start a process.</summary>
public sealed record ProcessOperation(
    string Executable,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory) : ToolOperationIntent;

/// <summary>
/// Code and Reason default to null; the exception below falls back to a fixed message when Reason
/// is null.
/// </summary>
public sealed record OperationDecision(bool Allowed, string? Code = null, string? Reason = null);

/// <summary>Thrown when a tool attempts an operation outside the
/// conversation's permissions.</summary>
public sealed class ToolOperationDeniedException : Exception
{
    /// <summary>
    /// The base message is evaluated before the body, so a null decision gets the fallback message
    /// and then ThrowIfNull throws.
    /// </summary>
    public ToolOperationDeniedException(OperationDecision decision)
        : base(decision?.Reason ?? "The operation is outside this conversation's permissions.")
    {
        ArgumentNullException.ThrowIfNull(decision);
        // Rejecting allowed decisions keeps Decision.Allowed false on every instance.
        if (decision.Allowed)
            throw new ArgumentException("Only a refusal can be thrown.", nameof(decision));
        Decision = decision;
    }

    public OperationDecision Decision { get; }
}

public sealed record AvailableAgentTool(
    string ProviderName,
    string PluginId,
    Guid? GenerationId,
    string ToolId,
    string SourceId,
    string SourceKey,
    string Description,
    ToolEffect Effect);
