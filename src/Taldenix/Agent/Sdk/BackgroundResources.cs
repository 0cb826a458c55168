/*
 * Defines JSON-serializable records that describe background resources. A key is written with a
 * "kind" property that selects one of three concrete key shapes. A snapshot combines the key with
 * owner, project and session ids, an optional parent key, state, timing, OS process id, exit code
 * and per-operation support.
 */
using System;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk;

/// <summary>Stable identity of a background resource across snapshots.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(CoreProcessKey), "core-process")]
[JsonDerivedType(typeof(CoreWorkerKey), "core-worker")]
[JsonDerivedType(typeof(NativeResourceKey), "native-resource")]
public abstract record BackgroundResourceKey;

/// <summary>
/// Record equality compares ProcessId, so keys built from the same Guid match; serialized with kind
/// "core-process".
/// </summary>
public sealed record CoreProcessKey(Guid ProcessId) : BackgroundResourceKey;
/// <summary>
/// Serialized with kind "core-worker"; equal whenever WorkerId matches.
/// </summary>
public sealed record CoreWorkerKey(Guid WorkerId) : BackgroundResourceKey;
/// <summary>
/// Equality needs both ExecutionContextId and ResourceId to match, so one ResourceId can recur
/// under different contexts.
/// </summary>
public sealed record NativeResourceKey(Guid ExecutionContextId, string ResourceId) : BackgroundResourceKey;

/// <summary>
/// Declarative per-instance affordances.
/// </summary>
public sealed record BackgroundResourceSupport(
    OperationSupport Output,
    OperationSupport Stop,
    OperationSupport Terminal,
    string? Diagnostic = null);

/// <summary>Canonical read model of a background resource.</summary>
public sealed record BackgroundResourceSnapshot(
    BackgroundResourceKey Key,
    ResourceOwner Owner,
    Guid? ProjectId,
    Guid? SessionId,
    Guid? OriginatingSessionId,
    BackgroundResourceKey? Parent,
    string Kind,
    string Label,
    BackgroundResourceState State,
    DateTimeOffset? Started,
    DateTimeOffset? Ended,
    int? OsProcessId,
    int? ExitCode,
    BackgroundResourceSupport Support);
