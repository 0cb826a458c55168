/*
 * Builds the projects sidebar rail and keeps it in step with session navigation, the sidebar state
 * and the session commands. The Projects setter records which project ids to show and asks for a
 * refresh. ReadAsync turns those ids into plain RailProject records from the navigation rosters,
 * and Render hands them to a keyed view list that creates a RailButton for each new id and updates
 * the existing ones. Each RailButton owns a button and its flyout. The flyout's open state
 * round-trips through ProjectSidebarState: opening or closing it writes the state, and the next
 * read feeds it back as the Open flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Avalonia.Interactivity;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Host.Core.Projects;

namespace Taldenix.Agent.Host.Ui.Components.Sidebar;

/// <summary>The projects rail: one button per project, each opening a
/// flyout with the project's header and its sessions, every session
/// followed by its workers.</summary>
public sealed class ProjectRail : Watching<ProjectRail.Shown>
{
    private readonly ISessionsView sessions;
    /// <summary>
    /// Used only to build session rows in flyouts; selection and new-session actions go through the
    /// commands field instead.
    /// </summary>
    private readonly ISessionCommands sessionCommands;
    private readonly ProjectSidebarState state;
    private readonly SessionCommands commands;
    private readonly StackPanel list = new() { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly KeyedViews<Guid, RailProject, CompositionTarget> projects;
    /// <summary>
    /// Starts empty, so until Projects is set ReadAsync finds no ids and the rail shows no buttons.
    /// </summary>
    private ShownList<Guid> shown = ShownList<Guid>.Empty;

    public ProjectRail(
        ISessionsView sessions,
        ISessionCommands sessionCommands,
        ProjectSidebarState state,
        SessionCommands commands)
    {
        this.sessions = sessions;
        this.sessionCommands = sessionCommands;
        this.state = state;
        this.commands = commands;

        // Projects are keyed by id; a new id gets a RailButton whose wrapper Tag holds that
        // button, and the update step relies on that Tag to reach the same RailButton again.
        projects = new KeyedViews<Guid, RailProject, CompositionTarget>(
            project => project.Id,
            project => new RailButton(this, project).Target,
            (target, project) => ((RailButton)target.Tag!).Update(project));
        var content = new CompositionTarget
        {
            TargetName = "project-list",
            Content = list,
        };
        content.Classes.Add("project-rail");
        Content = new ScrollViewer { Content = content };
    }

    /// <summary>The projects to show, in the given order. Refreshes only
    /// when the list of project ids changes.</summary>
    public IReadOnlyList<ProjectRoster> Projects
    {
        set
        {
            // Only the ids are kept; changes to a roster's other fields reach the rail through the
            // subscriptions in Owners and the next read.
            var strip = new ShownList<Guid>(value.Select(roster => roster.Project.Id));
            // Same ids in the same order: nothing to do, so repeated sets with an unchanged
            // project list cost no refresh.
            if (strip == shown) return;
            shown = strip;
            Refresh();
        }
    }

    protected override IEnumerable<UiChangeSubscription> Owners =>
        [new(sessions.NavigationChanges.SubscribeChangesAsync), new(state.SubscribeChangesAsync), new(commands.SubscribeChangesAsync)];

    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        // Read what is shown, by id, one roster each; a project gone
        // since it was shown is skipped.
        var navigation = sessions.Navigation;
        // Read once so every project in this pass compares against the same flyout id; at most one
        // project ends up with Open set.
        var flyout = state.FlyoutProjectId;
        var fetched = new List<RailProject>();
        foreach (var id in shown)
        {
            var roster = navigation.Roster(id);
            if (roster is null) continue;
            var project = roster.Project;
            // Rows start with the workers of the project's own conversation, then each session and
            // its workers. Example: conversation workers W0, session S1 with workers W1 and W2,
            // session S2 with none, gives W0, S1, W1, W2, S2, where only S1 and S2 have Worker
            // false.
            var rows = roster.WorkersOf(project.SessionId)
                .Select(worker => new RailSession(worker.Id, true))
                .ToList();
            foreach (var session in roster.Sessions)
            {
                // Each session, followed by its workers.
                rows.Add(new RailSession(session.Id, false));
                rows.AddRange(roster.WorkersOf(session.Id)
                    .Select(worker => new RailSession(worker.Id, true)));
            }

            fetched.Add(new RailProject(
                id,
                project.Name,
                project.Icon,
                project.Color,
                roster.Working,
                roster.Attention,
                project.SessionId,
                roster.Conversation?.Snapshot?.IsActive == true,
                new ShownList<RailSession>(rows),
                roster.Sessions.Count == 0,
                flyout == id));
        }
        // All reads are synchronous, so the result is wrapped in a completed task.
        return Task.FromResult(new Shown(new ShownList<RailProject>(fetched)));
    }

    protected override void Render(Shown previous, Shown current)
    {
        // The keyed list matches children to records by id, creating, updating or dropping buttons
        // so the rail follows the order of current.Projects.
        projects.Apply(list.Children, current.Projects);
    }

    private async Task SelectAsync(Guid id)
    {
        // The selection finishes before the flyout is reopened, so the flyout opens on the newly
        // selected state.
        await commands.SelectAsync(id);
        state.OpenFlyout();
    }

    private async Task NewAsync(Guid projectId)
    {
        await commands.NewInProjectAsync(projectId);
        state.OpenFlyout();
    }

    // ===== The shown state: plain records, compared by value ==============

    public sealed record Shown(ShownList<RailProject> Projects);

    public sealed record RailProject(
        Guid Id,
        string Name,
        string? Icon,
        string? Color,
        bool Working,
        Attention Level,
        Guid ConversationId,
        bool ConversationActive,
        ShownList<RailSession> Sessions,
        bool NoSessions,
        bool Open);

    /// <summary>
    /// Worker marks a row as a worker under the session or conversation before it; it only drives
    /// the row's worker style class.
    /// </summary>
    public sealed record RailSession(Guid Id, bool Worker);

    /// <summary>One project: a button with its icon, attention dot and,
    /// while working, a spinner; it opens a flyout with the project's
    /// header, edit and new-session actions, and its sessions.</summary>
    private sealed class RailButton
    {
        public CompositionTarget Target { get; }

        public RailButton(ProjectRail rail, RailProject project)
        {
            icon = Glyphs.Project(null, null, 18);
            dot = new AttentionDot { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
            face = new Grid();
            name = new TextBlock { FontWeight = Avalonia.Media.FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            rows = new StackPanel { Spacing = 2 };
            // Shown only when the project has no sessions; visibility is set in Update.
            empty = Forms.Text("No sessions yet.", "empty");

            this.rail = rail;
            id = project.Id;
            shown = project;
            var projectId = project.Id;
            face.Children.Add(icon);
            face.Children.Add(dot);
            // Clicking needs no handler here because the button opens the flyout assigned to it
            // below.
            button = ProjectTree.IconButton(face, project.Name, () => { });
            button.Classes.Add("rail-project-button");

            var header = new DockPanel();
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            // Settings opens the project editor, plus starts a new
            // session in the project.
            actions.Children.Add(ProjectTree.IconButton(new Icon { Source = AppIcons.Settings }, "Edit project", () =>
            {
                rail.state.OpenFlyout();
                // The roster is looked up again at click time, since the project may be gone; if
                // it is, only the flyout opens.
                var roster = rail.sessions.Navigation.Roster(projectId);
                if (roster is not null) rail.state.Edit(roster.Project);
            }));
            actions.Children.Add(ProjectTree.IconButton(new Icon { Source = AppIcons.Plus }, "New session", () => _ = rail.NewAsync(projectId)));
            DockPanel.SetDock(actions, Dock.Right);
            header.Children.Add(actions);
            header.Children.Add(name);
            bar = new Border { Child = header };
            bar.Classes.Add("project-bar");
            // Tapping the header selects the project's conversation.
            bar.Tapped += (_, args) =>
            {
                if (args.Source is Visual { } element
                    && element.FindAncestorOfType<Button>(true) != null)
                {
                    return; // The action buttons handle their own presses.
                }

                // An empty id means the project has no conversation to select, so the tap does
                // nothing.
                if (shown.ConversationId != Guid.Empty)
                {
                    _ = rail.SelectAsync(shown.ConversationId);
                }
            };
            sessionRows = new KeyedViews<Guid, RailSession, SessionRow>(
                row => row.Id,
                NewRow,
                (view, row) => view.Classes.Set("worker", row.Worker));
            var content = new StackPanel { Spacing = 2 };
            // The header gets the same project scope as the rail button wrapper, so both are
            // addressed by this project's id.
            content.Children.Add(new CompositionTarget { TargetName = "project-header", Scope = new SurfaceScopeContext(projectId), Content = bar });
            content.Children.Add(rows);
            content.Children.Add(empty);
            flyout = new Flyout { Placement = PlacementMode.RightEdgeAlignedTop, Content = new ScrollViewer { Content = content, MaxHeight = 600, Width = 300 } };
            // Opening and closing write back to the sidebar state, which ReadAsync reads as the
            // project's Open flag on the next pass.
            flyout.Opened += (_, _) => rail.state.SetFlyout(projectId, true);
            flyout.Closed += (_, _) => rail.state.SetFlyout(projectId, false);
            flyout.FlyoutPresenterClasses.Add("project-flyout");
            button.Flyout = flyout;
            // Update can't show the flyout before the button has a top level, so a project that
            // should be open is opened here once the button joins the visual tree.
            button.AttachedToVisualTree += (_, _) =>
            {
                if (shown.Open && !flyout.IsOpen)
                {
                    flyout.ShowAt(button);
                }
            };

            var wrapper = new CompositionTarget
            {
                TargetName = "project",
                Scope = new SurfaceScopeContext(projectId),
                Content = button,
                Tag = this,
            };
            wrapper.Classes.Add("rail-project");
            Target = wrapper;

            // Runs the full update once, so the icon, dot, rows and flyout start in the same state
            // a later update would give.
            Update(project);
        }

        // The spinner is created the first time the project works, then
        // joins and leaves the face with the working state.
        private readonly ProjectRail rail;
        private readonly Guid id;
        private readonly Icon icon;
        private readonly AttentionDot dot;
        private Avalonia.Controls.Control? spinner;
        private readonly Grid face;
        private readonly Button button;
        private readonly Flyout flyout;
        private readonly TextBlock name;
        private readonly Border bar;
        private readonly StackPanel rows;
        private readonly TextBlock empty;
        private readonly KeyedViews<Guid, RailSession, SessionRow> sessionRows;
        private RailProject shown;

        public void Update(RailProject project)
        {
            shown = project;
            Glyphs.ShowProject(icon, project.Icon, project.Color);
            dot.Level = project.Level;
            // Created lazily; once made, the spinner is reused and only added to or removed from
            // the face.
            if (project.Working && spinner is null)
            {
                spinner = Glyphs.Working("A session is working");
                spinner.HorizontalAlignment = HorizontalAlignment.Right;
                spinner.VerticalAlignment = VerticalAlignment.Top;
                spinner.Margin = new Avalonia.Thickness(0, -4, -4, 0);
            }
            if (spinner is not null)
            {
                // The parent check keeps the spinner from being added twice or removed when
                // absent.
                if (project.Working && spinner.Parent is null)
                {
                    face.Children.Add(spinner);
                }
                else if (!project.Working && spinner.Parent is not null)
                {
                    face.Children.Remove(spinner);
                }
            }
            ToolTip.SetTip(button, project.Name);
            Avalonia.Automation.AutomationProperties.SetName(button, project.Name);
            name.Text = project.Name;
            bar.Classes.Set("active", project.ConversationActive);
            sessionRows.Apply(rows.Children, project.Sessions);
            empty.IsVisible = project.NoSessions;
            // Showing needs the button to be in a top level; if it isn't yet, the attach handler
            // opens the flyout later.
            if (project.Open && !flyout.IsOpen && Avalonia.Controls.TopLevel.GetTopLevel(button) != null)
            {
                flyout.ShowAt(button);
            }
            else if (!project.Open && flyout.IsOpen)
            {
                // Hiding raises Closed, which writes the closed state back to the sidebar state.
                flyout.Hide();
            }
        }

        private SessionRow NewRow(RailSession row)
        {
            // When navigation has no row for the id, a placeholder view is built from the row id
            // and this project's id, with an empty string and no attention flags.
            var view = rail.sessions.Navigation.Row(row.Id)
                ?? new SessionRowView(row.Id, id, string.Empty, false, null, new SessionAttention(false, false, false));
            var child = new SessionRow(rail.sessions, rail.sessionCommands, rail.state, view, false);
            var sessionId = row.Id;
            // Tapping a row selects that session and then reopens the flyout through SelectAsync.
            child.Tapped += (_, _) => _ = rail.SelectAsync(sessionId);
            child.KeyDown += (_, args) =>
            {
                // Enter or Space selects like a tap; the row is made focusable below so it can
                // receive these keys.
                if (args.Key is Avalonia.Input.Key.Enter or Avalonia.Input.Key.Space)
                {
                    _ = rail.SelectAsync(sessionId);
                }
            };
            child.Focusable = true;
            child.Classes.Set("worker", row.Worker);
            return child;
        }
    }
}
