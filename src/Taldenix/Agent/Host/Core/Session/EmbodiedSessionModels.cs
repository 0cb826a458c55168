/*
 * Immutable records hold session worktree and stored conversation-context data, and
 * SessionWorktreeOutcome converts a worktree result into the SDK workspace outcome. That outcome
 * carries either the workspace fields or the error and failure.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;
public sealed record SessionWorktree(string Path, string? Branch, string Repository)
{
    public bool Moves { get; init; } = true;
    /// <summary>
    /// Defaults to empty, so conversion then yields an empty member list; only each member's Path
    /// is carried over, not its branch or nested worktrees.
    /// </summary>
    public IReadOnlyList<SessionWorktree> Worktrees { get; init; } = Array.Empty<SessionWorktree>();
}

public sealed record SessionWorktreeOutcome(
    SessionWorktree? Worktree,
    string? Error,
    SessionWorkspaceFailure? Failure = null)
{
    /// <summary>
    /// A non-null Worktree takes precedence: Error is passed as null and Failure is not passed even
    /// when set. Without one, path and branch are null, the list is empty and Moves is false.
    /// </summary>
    public Sdk.SessionWorkspaceOutcome ToWorkspaceOutcome() => Worktree is { } ownWorkspace
        ? new Sdk.SessionWorkspaceOutcome(
            ownWorkspace.Path,
            [.. ownWorkspace.Worktrees.Select(member => member.Path)],
            ownWorkspace.Branch,
            ownWorkspace.Moves,
            null)
        : new Sdk.SessionWorkspaceOutcome(null, [], null, false, Error, Failure);
}
public sealed record UnresolvedContextReplacement(
    ConversationOwner Owner,
    Guid Id,
    Guid ExecutionContextId,
    Guid OriginalCheckpointId);
public sealed record StoredContextReplacement(
    Guid Id,
    Guid ExecutionContextId,
    ExecutionContextConfiguration Configuration,
    long SelectionRevision,
    StoredContextCheckpoint Original,
    InferencePayload Proposal,
    ContextReplacementState State,
    StoredContextCheckpoint? Accepted);

public sealed record StoredConversationContext(
    ConversationOwner Owner,
    string Focus,
    Guid? ParentSessionId,
    IReadOnlyList<ConversationMessageSnapshot> OpenQuestions);
