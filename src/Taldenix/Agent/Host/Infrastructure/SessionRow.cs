/*
 * Holds one session's stored state as a mutable row of settable properties, plus a second row type
 * that carries only a session id. Object initializers must set Id, ProjectId and Title because
 * they are required; every other property starts at its type's default or at the initial value
 * given here.
 */
using System;
using System.Collections.Generic;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// The sessions table.
/// </summary>
public sealed class SessionRow : IInputQueueOwner
{
    public required Guid Id { get; set; }

    public required Guid ProjectId { get; set; }

    public required string Title { get; set; }

    public DateTimeOffset Created { get; set; }

    public DateTimeOffset Updated { get; set; }

    public long Position { get; set; }

    public long Revision { get; set; }

    public bool Archived { get; set; }

    public ConversationKind Kind { get; set; }

    public SessionStatus Status { get; set; } = SessionStatus.Idle;

    public long LifecycleRevision { get; set; }

    public Guid? ProjectStopOwnerId { get; set; }

    public Guid? CurrentContextId { get; set; }

    public long ContextSelectionRevision { get; set; }

    public ModelSelection Model { get; set; }

    public Guid? HeadNodeId { get; set; }

    public long ActivitySequence { get; set; }

    public bool AllowRuntimeBackgroundWork { get; set; }

    public bool HasUnmeasuredUsageHistory { get; set; }

    /// <summary>
    /// Starts true, so a new row counts as initialized unless whoever builds it sets this to false.
    /// </summary>
    public bool UsageHistoryInitialized { get; set; } = true;

    /// <summary>
    /// Starts as an empty list rather than null, so callers can add turns without creating one.
    /// </summary>
    public List<WorkerTurnRow> Turns { get; set; } = [];

    public Guid? OriginatingSessionId { get; set; }

    public string Focus { get; set; } = string.Empty;

    public int HistoryStart { get; set; }

    public long? ClearedContextSequence { get; set; }

    public string? OwnerPluginId { get; set; }

    public long? WorkerSequence { get; set; }

    public string? WorkerConfiguration { get; set; }

    public string? PrimaryDirectory { get; set; }

    public bool WorkspaceBlocked { get; set; }

    public string? WorkspaceError { get; set; }

    public PermissionMode Mode { get; set; } = PermissionMode.Ask;

    /// <summary>
    /// This and the next two strings start as the text of an empty JSON array rather than null or
    /// an empty string.
    /// </summary>
    public string Grants { get; set; } = "[]";

    public string ReadGrants { get; set; } = "[]";

    public string CreatedWorkspaces { get; set; } = "[]";

    public Guid? SourceSessionId { get; set; }

    public long QueueRevision { get; set; }

    public long NextPromptSequence { get; set; }
}

/// <summary>
/// Carries nothing but a session id.
/// </summary>
public sealed class SessionResumeRow
{
    public Guid Id { get; set; }
}
