using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Ui.Components.Sidebar;

/// <summary>
/// Renders whichever sidebar dialog an intent asks for: a confirmation for a session or project deletion and,
/// while one is open, the access or project editor in the central overlay. It watches the sidebar's deletion and
/// editing intents and the shell's open overlay sheet.
/// </summary>
public sealed class NavigationDialogs
    : Watching<NavigationDialogs.Shown>
{
    private readonly ShellContext shell;
    private readonly ISessionsView sessions;
    private readonly ISessionCommands sessionCommands;
    private readonly ProjectSidebarState state;
    private readonly IFilePicker picker;
    private Guid? deletingSession;
    private Guid? deletingProject;
    private Guid? accessSession;
    private Guid? editingProject;
    private ProjectEditor? editor;
    private SessionAccess? access;

    /// <summary>
    /// Creates the dialogs over the shell and the sidebar controls they edit, including the host file picker
    /// the project editor's path fields browse with.
    /// </summary>
    public NavigationDialogs(ShellContext shell, ISessionsView sessions, ISessionCommands sessionCommands, ProjectSidebarState state, IFilePicker picker)
    {
        this.shell = shell;
        this.sessions = sessions;
        this.sessionCommands = sessionCommands;
        this.state = state;
        this.picker = picker;
    }

    private ModalLayer Layer
        => this.shell.Get<ModalLayer>();

    private AgentReadScope? Guard
        => this.shell.Services.GetService<AgentReadScope>();

    // The four intents this surface renders. A deletion or a project edit is held while its session or project is
    // still in the roster; the access sheet is held only while the overlay is open on it.
    protected override IEnumerable<UiChangeSubscription> Owners =>
        [new(sessions.NavigationChanges.SubscribeChangesAsync), new(state.SubscribeChangesAsync), new(shell.Overlays.SubscribeChangesAsync)];

    protected override Task<Shown> ReadAsync(System.Threading.CancellationToken cancellationToken)
    {
        var views = this.state.State;
        var roster = this.sessions.Navigation;
        var session = NavigationDialogs.WhileOpen(views.DeletingSessionId, roster.Row);
        var project = NavigationDialogs.WhileOpen(views.DeletingProjectId, roster.Roster);
        var inspect = this.shell.Overlays.Open is OverlaySheet.Access ? this.sessions.Selected?.Id : null;
        var editing = NavigationDialogs.WhileOpen(views.EditingProjectId, roster.Roster);
        return Task.FromResult(new Shown(session, project, inspect, editing));
    }

    private static Guid? WhileOpen<TRow>(Guid? requested, System.Func<Guid, TRow?> row)
        where TRow : class
        => requested is { } identity && row(identity) is not null ? identity : null;

    // Renders whichever dialog the changed intent asks for; an editor already open on the same session or project
    // is left as it is.
    protected override void Render(Shown previous, Shown current)
    {
        // The field check keeps a repeated render of the same intent from opening a second
        // confirmation while the first is still awaiting an answer; the row lookup skips a session
        // that has already left the roster.
        if (current.DeletingSession is { } session && session != this.deletingSession && this.sessions.Navigation.Row(session) is { } toDelete)
        {
            this.deletingSession = session;
            // Not awaited so rendering is not blocked by the dialog; the task clears the pending
            // field and the intent itself once answered.
            _ = this.DeleteSessionAsync(toDelete);
        }

        // Same guard as for sessions: one confirmation per project, and only while its row still
        // carries a project.
        if (current.DeletingProject is { } project && project != this.deletingProject && this.sessions.Navigation.Roster(project)?.Project is { } toDeleteProject)
        {
            this.deletingProject = project;
            _ = this.DeleteProjectAsync(toDeleteProject);
        }

        var selected = this.sessions.Selected;
        // The access sheet stays only while the overlay is on Inspect and the selected session is
        // the one it was opened for; any other selection closes it below.
        if (current.AccessSession is { } wanted && selected is { } && selected.Id == wanted)
        {
            if (selected.Id != this.accessSession)
            {
                // A sheet open on a different session is closed before the new one replaces it, so
                // only one access editor is ever layered.
                this.access?.Close();
                this.accessSession = selected.Id;
                // Absent directory and grant lists become empty arrays, and a missing working
                // directory becomes an empty string, so the editor never receives null
                // collections.
                this.access = SessionAccess.Open(this.Layer, this.state, this.picker, this.Guard, ShellScope.Selected(this.sessions), selected.ProjectDirectories ?? System.Array.Empty<string>(), this.sessions.Navigation.Roster(selected.Session.ProjectId)?.Project.ReadDirectories ?? System.Array.Empty<string>(), selected.Grants ?? System.Array.Empty<string>(), selected.Session.ReadDirectories, selected.Session.WorkingDirectory ?? string.Empty, this.CloseAccessAsync);
            }
        }
        else if (this.access is { })
        {
            this.access.Close();
            this.access = null;
            this.accessSession = null;
        }

        // The project is looked up again here, so an intent naming a project that left the roster
        // behaves like no intent and closes the editor.
        var editable = current.EditingProject is { } target ? this.sessions.Navigation.Roster(target)?.Project : null;
        if (editable is { } && editable.Id != this.editingProject)
        {
            this.editor?.Close();
            this.editingProject = editable.Id;
            this.editor = ProjectEditor.Open(this.Layer, this.state, this.sessions, this.sessionCommands, this.picker, this.shell.Get<CoreSettings>(), this.Guard, editable, selected?.Models ?? System.Array.Empty<ModelChoice>(), this.CloseEditorAsync);
            // Returning right after opening skips the close branch below, which only applies when
            // nothing is editable.
            return;
        }

        if (editable is null && this.editor is { })
        {
            this.editor.Close();
            this.editor = null;
            this.editingProject = null;
        }
    }

    // Confirms deleting one session. A session that began inside a conversation fork also proposes deleting the
    // archived history it forked from; whatever the person ticks is deleted, and the pending intent is reset
    // once the dialog is answered.
    private async Task DeleteSessionAsync(SessionRowView entry)
    {
        var archive = default(Guid?);
        // Only a session with a source can be a fork, so the archived history listing is fetched
        // just in that case.
        if (entry.SourceSessionId is { })
        {
            var history = await this.shell.Get<ICoreSessions>().ListSessionsAsync(entry.ProjectId, true);
            // When the session no longer appears in the history, no archived source is offered and
            // only the session itself is deleted.
            var source = history.FirstOrDefault(session => session.Id == entry.Id);
            if (source is { })
            {
                archive = ArchivedForkSource.Find(source, history)?.Id;
            }
        }

        // The extra checkbox label is null when no archived source was found, so the second flag
        // is only meaningful when archive has a value.
        var (confirmed, withForkSource)
            = await ConfirmDialog.AskAsync(this.Layer, "Delete session",
                $"\"{entry.Title}\" and its transcript are removed from disk. This cannot be undone.",
                null, "Delete", true, archive is null ? null : "Also delete the archived history this fork came from",
                new SurfaceScopeContext(entry.ProjectId, entry.Id));
        // The intent and the pending field are cleared before any deletion runs, so a cancel or a
        // failing delete still lets the same session be asked about again.
        this.state.ConfirmDelete((SessionRowView?)null);
        this.deletingSession = null;
        if (!confirmed)
        {
            return;
        }

        // The session is deleted before its fork source; the source is deleted only when the
        // person ticked it and one was found.
        await this.sessionCommands.DeleteSessionAsync(entry.Id);
        if (withForkSource && archive is { } archivedId)
        {
            await this.sessionCommands.DeleteSessionAsync(archivedId);
        }
    }

    // Confirms putting a project away or deleting it and its transcripts; the pending intent is reset once the
    // dialog is answered, whichever way it goes.
    private async Task DeleteProjectAsync(Project project)
    {
        var (confirmed, deleteTranscripts)
            = await ConfirmDialog.AskAsync(this.Layer, "Delete project",
                $"\"{project.Name}\" is put away and its running sessions stop. Its transcripts are kept. Opening the same folder creates a separate project; restoring this one is a separate operation. The folder on disk is untouched.",
                null, "Delete", true, "Also delete its stored transcripts",
                new SurfaceScopeContext(project.Id, null));
        // Cleared before acting, as with sessions, so the project can be asked about again
        // whichever way the dialog ends.
        this.state.ConfirmDelete((Project?)null);
        this.deletingProject = null;
        if (!confirmed)
        {
            return;
        }

        // Ticked: full deletion including transcripts. Unticked: archive only, matching the dialog
        // text that transcripts are kept.
        if (deleteTranscripts)
        {
            await this.sessionCommands.DeleteProjectAsync(project.Id);
        }
        else
        {
            await this.sessionCommands.ArchiveProjectAsync(project.Id);
        }
    }

    // Applies the rights the editor arranged to the inspected session's grants, then withdraws the overlay; the
    // result is null when the editor was cancelled.
    private async Task CloseAccessAsync(SessionAccess.Result? result)
    {
        // Grants go to whichever session is selected when the editor closes, not necessarily the
        // one it opened on.
        if (result is { } && this.sessions.Selected is { } session)
        {
            await this.sessionCommands.GrantAsync(session.Id, result.Granted, result.Primary, result.Read);
        }

        this.access = null;
        this.accessSession = null;
        this.state.ChangeAccess(null);
        // Hiding the overlay drops the Inspect sheet, so the next read yields no access intent and
        // nothing reopens.
        this.shell.Overlays.Show(OverlaySheet.None);
    }

    // Applies the saved fields to the project, then clears the edit intent; the result is null when the editor
    // was cancelled.
    private async Task CloseEditorAsync(ProjectUpdate? saved)
    {
        if (saved is { })
        {
            await this.sessionCommands.UpdateProjectAsync(saved);
        }

        this.editor = null;
        this.editingProject = null;
        // Clearing the intent after the fields are cleared means the next render finds no editable
        // project and leaves nothing to close.
        this.state.Edit(null);
    }

    /// <summary>
    /// The held part of the navigation: which session is confirmed for deletion, which project is confirmed for
    /// deletion, and which session or project each central overlay sheet is open on, withdrawn when that session,
    /// project, or sheet goes.
    /// </summary>
    public sealed record Shown(Guid? DeletingSession, Guid? DeletingProject, Guid? AccessSession, Guid? EditingProject);
}
