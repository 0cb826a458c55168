/*
 * Immutable records that carry an agent session's runtime state, the selected project and session,
 * roster change notices, and the repositories mapped into a workspace; records compare by value,
 * but their list fields compare by reference.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// RunId and ExecutionContextId are nullable, so a snapshot can exist without either identifier
/// set.
/// </summary>
public sealed record SessionRuntimeSnapshot(
    ModelSelection Model,
    SessionStatus Status,
    bool Busy,
    string Error,
    string WorkingDirectory,
    IReadOnlyList<ModelChoice> Models,
    LlmUsage Usage,
    LlmProviderCapabilities Capabilities,
    LlmAgentCapabilities AgentCapabilities,
    LlmAgentContextStatus ContextStatus,
    Guid? RunId,
    Guid? ExecutionContextId);

public sealed record SessionSelection(
    ProjectSnapshot Project,
    SessionSnapshot Session);

public sealed record ProjectChanged(
    RosterChangeKind Kind,
    ProjectSnapshot Project);

public sealed record SessionChanged(
    RosterChangeKind Kind,
    SessionSnapshot Session);

/// <summary>
/// Two snapshots with equal contents but different Repositories list instances are not equal.
/// </summary>
public sealed record OwnerWorkspaceSnapshot(
    string WorkingDirectory,
    IReadOnlyList<MappedRepository> Repositories,
    bool MappingComplete);

public sealed record MappedRepository(
    string Name,
    string WorktreePath,
    string CommonDirectory,
    string ConfiguredBase);
