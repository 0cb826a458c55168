using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Taldenix.Common.Git;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Provides the most recent persisted view of a session.
/// </summary>
/// <param name="Id">Identifies the session.</param>
/// <param name="ProjectId">Identifies the owning project.</param>
/// <param name="Title">Gets the human-readable session title.</param>
/// <param name="Created">Identifies when the session was created.</param>
/// <param name="Updated">Identifies when the session was observed to change most recently.</param>
/// <param name="Revision">
/// Identifies the latest ordinal position assigned within the session event stream.
/// </param>
/// <param name="Archived">Indicates whether the session was archived at this revision.</param>
/// <param name="Model">Projects the session's selected model.</param>
/// <param name="GrantedDirectories">
/// Projects the filesystem directories currently allowed for model-requested reads, searches,
/// and writes, with the primary checkout first when the primary directory is mounted. A primary
/// working directory outside the mounted checkout is retained for identity but is not projected
/// as a default access grant.
/// </param>
/// <param name="RequestedPolicy">Projects the user's requested access mode.</param>
/// <param name="HasUnread">Projects whether the session has unread mutable uiserver state.</param>
/// <param name="IsActive">Projects whether the session is currently selected by the browser.</param>
/// <param name="Queue">Projects the latent turn queue.</param>
/// <param name="ModelTransition">Projects any explicitly requested future model.</param>
/// <param name="PolicyTransition">Projects any rebased future access-grant request.</param>
/// <param name="Runtime">Projects mutable live-execution state outside the replay log.</param>
public sealed record SessionSnapshot(
    Guid Id,
    Guid ProjectId,
    string Title,
    DateTimeOffset Created,
    DateTimeOffset Updated,
    long Revision,
    bool Archived,
    ModelSelection Model,
    IReadOnlyList<string> GrantedDirectories,
    ExecutionPolicy RequestedPolicy,
    bool HasUnread,
    bool IsActive,
    SessionQueueSnapshot Queue,
    ModelTransitionSnapshot ModelTransition,
    PolicyTransitionSnapshot PolicyTransition,
    SessionRuntimeSnapshot Runtime)
{
    /// <summary>
    /// Projects directories that model-requested listing and reading may traverse, including
    /// the primary checkout and explicitly added readable directories.
    /// </summary>
    public IReadOnlyList<string> ReadDirectories { get; init; } = [];

    /// <summary>
    /// Identifies whether this session invokes a model or the local <c>fs</c> tool service.
    /// </summary>
    public ConversationKind Kind { get; init; }

    /// <summary>
    /// Identifies whether ordinary prompting is closed or editable in this conversation.
    /// Browsing remains available independently of this status.
    /// </summary>
    public SessionStatus Status { get; init; }

    /// <summary>
    /// Identifies the presentation cursor produced by the browsed conversation.
    /// Agent sessions expose their replay revision; finite FS conversations expose
    /// the finite list's presentation cursor.
    /// </summary>
    public long Position { get; init; }

    /// <summary>
    /// Indicates whether mutable turn, worker, or handoff state is currently running.
    /// </summary>
    public bool IsBusy { get; init; }

    /// <summary>
    /// The latest lightweight progress attached to an accepted but
    /// not-yet-committed operation.
    /// </summary>
    public string Focus { get; init; } = string.Empty;

    /// <summary>
    /// Traffic and context usage recorded by the adapter for the provider's most recent reply.
    /// Applications may supply the model presentation that converts these facts into a meter.
    /// </summary>
    public SessionStatisticsSnapshot Statistics { get; init; } = SessionStatisticsSnapshot.Unavailable;

    /// <summary>
    /// Gets the exact workspace for this worker session.  An empty value preserves
    /// the original read-only agent shape, in which the first granted directory is
    /// the implicit working directory.
    /// </summary>
    public string WorkingDirectory { get; init; } = string.Empty;

    /// <summary>
    /// Gets the persisted writable base for this worker session.
    /// </summary>
    public string PrimaryDirectory { get; init; }

    /// <summary>
    /// Indicates whether any publish-capable cooperators may continue when no user
    /// is attached.  The wider EndWork capability is projected separately.
    /// </summary>
    public bool AllowRuntimeBackgroundWork { get; init; }

    /// <summary>
    /// Gets whether the agentized session is creating its private checkout.
    /// While set, runtime and model work are unavailable.
    /// </summary>
    public bool WorkspacePending { get; init; }

    /// <summary>
    /// Gets whether automatic workspace creation failed and requires an explicit
    /// local decision before agentized work can continue.
    /// </summary>
    public bool WorkspaceBlocked { get; init; }

    /// <summary>
    /// Gets the sanitized error from the blocking workspace creation attempt.
    /// </summary>
    public string WorkspaceError { get; init; }

    /// <summary>
    /// Projects the branch header for an agentization-created session.  The UI derives
    /// its title from this immutable fact rather than from mutable branch metadata.
    /// </summary>
    public Guid? SourceSessionId { get; init; }
}
