/*
 * Declares tool-call messages and protocol error codes: a call context carries run identifiers,
 * policy and four handle ids, and the smaller records pair one such handle id with a progress
 * report, policy check or process request.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>
/// OriginatingSessionId is nullable, so a call need not come from a session.
/// </summary>
public sealed record ToolCallContext(
    ConversationOwner Owner,
    Guid RunId,
    string InvocationId,
    Guid ProjectId,
    Guid? OriginatingSessionId,
    ExecutionPolicy Policy,
    Guid FilesHandleId,
    Guid ProcessesHandleId,
    Guid ProgressHandleId,
    Guid PolicyHandleId,
    IReadOnlyList<AvailableAgentTool> AvailableTools);

public sealed record ToolProgressReport(Guid HandleId, ToolProgress Progress);

public sealed record ToolPolicyCheck(Guid HandleId, ToolOperationIntent Intent);

public sealed record AccessStartParams(Guid HandleId, ProcessStartRequest Request);

public sealed record AccessRunParams(Guid HandleId, ProcessRunRequest Request);

public enum LoadFailureStage
{
    Compile,
    Load,
    Environment
}

public enum LoadDiagnosticSeverity
{
    Error,
    Warning
}

public enum ProcessOutputChannel
{
    Stdout,
    Stderr
}

/// <summary>
/// Wire error codes, sent as JSON-RPC protocol error numbers.
/// </summary>
public static class ProtocolErrors
{
    /// <summary>
    /// These values lie in the -32000 to -32099 range that JSON-RPC 2.0 reserves for
    /// implementation-defined server errors.
    /// </summary>
    public const int IncompatibleVersion = -32001;
    public const int NotInitialized = -32002;
    public const int HandleClosed = -32004;
    public const int PolicyRefused = -32005;
    public const int Duplicate = -32006;
    public const int UndeclaredTopic = -32007;
    public const int PayloadRejected = -32008;

    /// <summary>
    /// Distinguishes a tool that never ran from one whose effects are unknown (-32010) or that ran
    /// and failed (-32011).
    /// </summary>
    public const int ToolNotExecuted = -32009;

    public const int ToolEffectsUnknown = -32010;

    public const int ToolCompletedFailure = -32011;

    public const int SignInRequired = -32012;
}
