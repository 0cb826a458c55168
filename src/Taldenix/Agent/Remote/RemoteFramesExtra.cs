using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Taldenix.Agent.Remote;

/// <summary>The outcome of a workspace rename: the resulting workspace, its
/// worktrees and branch, or the error and failure that kept it from happening.</summary>
[SuppressMessage("Design", "CA1054:URI-like parameters should not be strings",
    Justification = "the clone's workspace travels across the broker")]
public sealed record RemoteWorkspaceOutcome(
    string? Workspace,
    IReadOnlyList<string>? Worktrees,
    string? Branch,
    bool Moves,
    string? Error,
    string? Failure);

/// <summary>Removes one queued prompt from a session's queue.</summary>
public sealed record RemoteQueueRemove(Guid SessionId, Guid PromptId);

/// <summary>Edits one queued prompt of a session: the action to apply, with
/// optional new text and the indexes that are kept.</summary>
public sealed record RemoteQueueEdit(
    Guid SessionId,
    Guid PromptId,
    string Action,
    string? Text = null,
    IReadOnlyList<int>? Kept = null);

/// <summary>The save status of a queue after a command was applied.</summary>
public sealed record RemoteQueueSaved(string Status);

/// <summary>One archived source on the wire.</summary>
public sealed record RemoteArchivedSource(Guid Id, string? Title);

/// <summary>One project on the wire, with its conversation.</summary>
public sealed record RemoteProject(Guid Id, string? Name, Guid ConversationId);

/// <summary>A list of projects on the wire.</summary>
public sealed record RemoteProjects(IReadOnlyList<RemoteProject>? Projects);

/// <summary>Asks for the sessions of one project.</summary>
public sealed record RemoteSessionsList(Guid ProjectId);
