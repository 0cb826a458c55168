/*
 * Immutable records hold the stored state of a session and of a project, and a project refers to
 * one session through its SessionId. Both records carry a Revision and a Position.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;
/// <summary>
/// Omitted positional arguments default to read-write mode, revision zero and no runtime background
/// work; every member is init-only, so a change produces a new record.
/// </summary>
public sealed record StoredSession(
    Guid Id,
    Guid ProjectId,
    ConversationKind Kind,
    SessionStatus Status,
    long LifecycleRevision,
    string Title,
    DateTimeOffset Created,
    DateTimeOffset Updated,
    bool Archived,
    ModelSelection Model,
    IReadOnlyList<string>? Grants = null,
    PermissionMode Mode = PermissionMode.ReadWrite,
    long Revision = 0,
    bool AllowRuntimeBackgroundWork = false)
{
    public Guid? ProjectStopOwnerId { get; init; }
    public long Position { get; init; }
    public string Focus { get; init; } = "";
    /// <summary>
    /// Reads Grants but falls back to a shared empty array, so Grants = null gives zero directories
    /// instead of null.
    /// </summary>
    public IReadOnlyList<string> Directories => Grants ?? Array.Empty<string>();
    public IReadOnlyList<string> ReadDirectories { get; init; } = Array.Empty<string>();
    public int HistoryStart { get; init; }
    public long? ClearedContextSequence { get; init; }
    public string PrimaryDirectory { get; init; }
    public IReadOnlyList<string> CreatedWorkspaces { get; init; } = Array.Empty<string>();
    public bool WorkspaceBlocked { get; init; }
    public string? WorkspaceError { get; init; }
    public Guid? SourceSessionId { get; init; }
    public WorkerDetails? Worker { get; init; }
}

public sealed record StoredProject(
    Guid Id,
    Guid SessionId,
    string WorkingDirectory,
    bool Archived = false,
    long Revision = 0)
{
    public long Position { get; init; }
}
