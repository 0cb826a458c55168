using System.Collections.Immutable;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// One project being edited: a new draft (<see cref="ProjectEditorDraft.ProjectId"/> empty) or an existing project
/// loaded into the editor. Directories are held as an array so the rest of the app never parses strings.
/// </summary>
public sealed record ProjectEditorDraft(
    System.Guid ProjectId,
    string Name,
    string AgentName,
    string Icon,
    string Color,
    string Instructions,
    string Primary,
    ImmutableArray<string> Directories,
    string ModelKey,
    ImmutableArray<string>? Workspace = null,
    bool ConfirmDiscard = false,
    PermissionMode? FilePermission = null)
{
    /// <summary>
    /// Read-mode directories, kept verbatim so saving a project does not drop a directory the agent already reads.
    /// </summary>
    public ImmutableArray<string> ReadDirectories { get; init; } = ImmutableArray<string>.Empty;
}

/// <summary>
/// Editing one agent session's access. The editor edits the <b>granted</b> list; <see cref="Read"/> rides along
/// after it and is kept verbatim so saving does not drop what the agent already reads.
/// </summary>
public sealed record SessionAccessDraft(System.Guid SessionId, ImmutableArray<string> Granted, string Primary)
{
    /// <summary>
    /// Defaults to Empty rather than default(ImmutableArray), which would throw when enumerated;
    /// since it is init-only, callers set it with an initializer or a with-expression after the
    /// constructor.
    /// </summary>
    public ImmutableArray<string> Read { get; init; } = ImmutableArray<string>.Empty;
}

/// <summary>
/// The shell's navigation state: which project flyout, editor, access page or delete confirmation is open, and
/// which sidebar groups are collapsed.
/// </summary>
public sealed record NavigationViewState
{
    /// <summary>
    /// The agent whose tab is selected, or null for the projects tab (so a fresh state shows all projects).
    /// </summary>
    public string? AgentName { get; init; }

    /// <summary>The project whose flyout is open, or null for none.</summary>
    public System.Guid? FlyoutProjectId { get; init; }

    /// <summary>Project groups collapsed in the sidebar.</summary>
    public ImmutableHashSet<System.Guid> CollapsedProjects { get; init; } = ImmutableHashSet<System.Guid>.Empty;

    /// <summary>Sessions collapsed in the sidebar.</summary>
    public ImmutableHashSet<System.Guid> CollapsedSessions { get; init; } = ImmutableHashSet<System.Guid>.Empty;

    /// <summary>
    /// Null when no project is being edited. Nothing in this record ties it to Editor.ProjectId, so
    /// whoever opens or closes the editor has to keep the two in step.
    /// </summary>
    public System.Guid? EditingProjectId { get; init; }

    /// <summary>Null until a project is opened or created for editing.</summary>
    public ProjectEditorDraft? Editor { get; init; }

    /// <summary>The worktree about to be deleted, or null for none.</summary>
    public System.Guid? DeletingSessionId { get; init; }

    /// <summary>Same, for a project.</summary>
    public System.Guid? DeletingProjectId { get; init; }

    /// <summary>Null until a session's access is opened.</summary>
    public SessionAccessDraft? Access { get; init; }
}

/// <summary>
/// Moving one row within the sidebar to a new position.
/// </summary>
public sealed record SidebarReorder(bool Session, System.Guid Id, int Position);
