/*
 * Holds the project sidebar's view state: the selected agent tab, the open flyout, collapsed
 * projects and sessions, and pending edit or delete targets. Each change goes through Update with
 * a with-expression on the state record. Collapsed projects are the only persisted part:
 * LoadCollapsedProjectsAsync reads them from core settings, and ToggleCollapsedAsync writes them
 * back before updating state. Reconcile clears selections that a fresh navigation no longer
 * contains. Dispose releases the write semaphore, after which ToggleCollapsedAsync throws.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
namespace Taldenix.Agent.Host.Ui.Shell;
public sealed class ProjectSidebarState(
    CoreSettings settings, ILoggerFactory loggerFactory) :
    ProviderViewState<NavigationViewState>(NavigationViewJson.Default.NavigationViewState), IDisposable
{
    CoreSettings coreSettings = settings;
    readonly SemaphoreSlim writes = new(1, 1);
    bool disposed;
    public string? AgentName => State.AgentName;
    public Guid? FlyoutProjectId => State.FlyoutProjectId;

    /// <summary>
    /// Inverse of Select: a null agent maps to "projects", otherwise "agent:" plus the name, so
    /// agent "build" gives "agent:build", which Select parses back to "build".
    /// </summary>
    public string TabKey => AgentName is null ? "projects" : "agent:" + AgentName;

    public void Select(string key)
    {
        // key[6..] strips the six-character "agent:" prefix, and any other key throws. Switching
        // tabs also closes the flyout.
        var agent = key == "projects" ? null :
            key.StartsWith("agent:", StringComparison.Ordinal) ? key[6..] :
            throw new ArgumentException("Unknown project tab.", nameof(key));

        Update(state => state with {AgentName = agent, FlyoutProjectId = null});
    }

    public void OpenFlyout(Guid? id) =>
        Update(state => state with {FlyoutProjectId = id});

    /// <summary>Keeps the open flyout open (re-asserts the project it shows).</summary>
    public void OpenFlyout() => OpenFlyout(FlyoutProjectId);

    public void SetFlyout(Guid projectId, bool open)
    {
        // Updates only when the request changes something. Opening shows this project if another
        // one or none is shown. Closing clears the flyout only if this project is the one shown,
        // so closing project A leaves B's flyout open.
        if (open ? FlyoutProjectId != projectId : FlyoutProjectId == projectId)
            OpenFlyout(open ? projectId : null);
    }

    public bool IsCollapsed(Project? project) =>
        project is not null && State.CollapsedProjects.Contains(project.Id);

    public async Task LoadCollapsedProjectsAsync
        (CancellationToken cancellationToken = default)
    {
        var values = await coreSettings.GetAsync(cancellationToken).ConfigureAwait(false);

        var stored = values.Get<IReadOnlyList<string>>
            ("sidebar.collapsed-projects") ?? [];

        // Entries that fail to parse are dropped silently, so ["x", a valid guid] yields one id.
        var ids = ImmutableHashSet.Create([.. stored
            .Select(id => Guid.TryParse(id, out var value)
                ? value
                : (Guid?)null)
            .OfType<Guid>()]);

        // An empty or missing setting leaves the current set untouched instead of clearing it.
        if (ids.IsEmpty) return;
        Update(state => state with {CollapsedProjects = ids});
    }

    public async Task ToggleCollapsedAsync(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        ObjectDisposedException.ThrowIf(disposed, this);
        // The one-slot semaphore serializes the read-modify-write of settings, so two concurrent
        // toggles cannot overwrite each other's saved list. State changes only after SaveAsync
        // returns, so a failing save leaves the sidebar as it was.
        await writes.WaitAsync().ConfigureAwait(false);

        try
        {
            var previous = State.CollapsedProjects;
            var next = previous.Contains(project.Id)
                ? previous.Remove(project.Id)
                : previous.Add(project.Id);

            var values = await coreSettings.GetAsync().ConfigureAwait(false);

            values.Set("sidebar.collapsed-projects",
                (IReadOnlyList<string>)[.. next.Select(id => id.ToString())]);

            await coreSettings.SaveAsync(values).ConfigureAwait(false);
            Update(state => state with {CollapsedProjects = next});
        }
        finally
        {
            writes.Release();
        }
    }

    public bool IsSessionCollapsed(Guid sessionId) =>
        State.CollapsedSessions.Contains(sessionId);

    public void ToggleSessionCollapsed(Guid sessionId) => Update(state =>
    {
        // Remove returns a set of the same size when the id was absent. The count comparison
        // detects that case and adds the id instead, which toggles it in one pass.
        var collapsed = state.CollapsedSessions.Remove(sessionId);
        return state with
        {
            CollapsedSessions = collapsed.Count == state.CollapsedSessions.Count
                ? collapsed.Add(sessionId)
                : collapsed
        };
    });

    /// <summary>
    /// Changing the editing target discards any draft left from the previous project.
    /// </summary>
    public void Edit(Project? project) => Update(state => state with
    {
        EditingProjectId = project?.Id,
        Editor = null
    });

    public void ConfirmDelete(SessionRowView? entry) => Update(state => state with
    {
        DeletingSessionId = entry?.Id
    });

    public void ConfirmDelete(Project? project) => Update(state => state with
    {
        DeletingProjectId = project?.Id
    });

    public void ChangeEditor(ProjectEditorDraft? draft) =>
        Update(state => state with {Editor = draft});

    public void ChangeAccess(SessionAccessDraft? draft) =>
        Update(state => state with {Access = draft});

    /// <summary>
    /// Drops selected identifiers that no longer exist in the given navigation.
    /// </summary>
    public void Reconcile(SessionsNavigation navigation)
    {
        ArgumentNullException.ThrowIfNull(navigation);
        var previous = State;
        var reconciled = previous;

        // The agent check runs first, so a vanished agent also drops its flyout. The flyout then
        // must still exist and belong to the selected agent, if there is one.
        if (reconciled.AgentName is {} agent &&
            !navigation.Projects.Any(roster => roster.Project.AgentName == agent))
            reconciled = reconciled with {AgentName = null, FlyoutProjectId = null};

        if (reconciled.FlyoutProjectId is {} id &&
            !navigation.Projects.Any(roster => roster.Project.Id == id &&
                (reconciled.AgentName is null ||
                    roster.Project.AgentName == reconciled.AgentName)))
            reconciled = reconciled with {FlyoutProjectId = null};

        if (reconciled.EditingProjectId is {} editingId && navigation.Roster(editingId) is null)
            reconciled = reconciled with {EditingProjectId = null, Editor = null};
        if (reconciled.DeletingProjectId is {} deletingProject &&
            navigation.Roster(deletingProject) is null)
            reconciled = reconciled with {DeletingProjectId = null};
        if (reconciled.DeletingSessionId is {} deletingSession &&
            navigation.Row(deletingSession) is null)
            reconciled = reconciled with {DeletingSessionId = null};

        // Each with-expression makes a new record only when its branch fires, so reference
        // equality means nothing changed and Update is skipped.
        if (!ReferenceEquals(reconciled, previous))
            Update(_ => reconciled);
    }

    public void Dispose()
    {
        // Repeated calls return here, so the semaphore is disposed only once.
        if (disposed) return;
        disposed = true;
        writes.Dispose();
    }
}
