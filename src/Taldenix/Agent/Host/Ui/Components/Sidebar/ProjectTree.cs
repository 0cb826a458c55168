/*
 * Builds the sidebar's project list and keeps it in step with the sessions navigation, collapse
 * state and session commands. The Projects setter records only the ordered project ids and calls
 * Refresh. ReadAsync turns each id into a ProjectShown snapshot by reading that project's roster,
 * which row to select, whether it is collapsed and its ordered SessionLines. Render then hands the
 * snapshots to keyed ProjectBlocks, and each block hands its lines to keyed ListBoxItems that hold
 * SessionLineViews. Clicks and menu actions look the project up again through ProjectOf before
 * calling into the shared state and commands.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Taldenix.Agent.Common.UI;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;

namespace Taldenix.Agent.Host.Ui.Components.Sidebar;

/// <summary>
/// The sidebar body: one block per project, its conversations nested under
/// it, each updated in place.
/// </summary>
public sealed class ProjectTree : Watching<ProjectTree.Shown>
{
    private readonly ISessionsView sessions;
    private readonly ISessionCommands sessionCommands;
    /// <summary>
    /// Shared with every block and line view: it holds project and session collapse flags and the
    /// edit and delete prompts.
    /// </summary>
    private readonly ProjectSidebarState state;
    /// <summary>
    /// Supplies the last command failure that ReadAsync reads, and also handles selecting a session
    /// and creating one in a project.
    /// </summary>
    private readonly SessionCommands commands;
    private readonly KeyedViews<Guid, ProjectShown, CompositionTarget> blocks;
    private readonly StackPanel list = new();
    private readonly TextBlock empty = Forms.Text("No projects yet.", "empty");
    /// <summary>
    /// Holds ids only; full rosters are read again in ReadAsync. It starts empty, so nothing is
    /// shown until the setter runs.
    /// </summary>
    private ShownList<Guid> projects = ShownList<Guid>.Empty;
    public ProjectTree(
        ISessionsView sessions,
        ISessionCommands sessionCommands,
        ProjectSidebarState state,
        SessionCommands commands,
        NotificationRouter notifications)
        : base()
    {
        this.sessions = sessions;
        this.sessionCommands = sessionCommands;
        this.state = state;
        this.commands = commands;
        // Builds a block for a project id it has not seen yet and updates the existing block for a
        // known id, matching by id.
        blocks = new KeyedViews<Guid, ProjectShown, CompositionTarget>(
            project => project.Id,
            project =>
            {
                // The block is updated right away, so a new block shows its first snapshot as soon
                // as it is inserted.
                ProjectBlock block = new(this, project.Id);
                block.Update(project);
                return block.Target;
            },
            (target, project) =>
            {
                ((ProjectBlock)target.Tag!).Update(project);
            });
        list.Classes.Add("project-list");
        StackPanel body = new();
        // The empty-state text and the list sit side by side; Render hides the text whenever there
        // are no projects.
        body.Children.Add(empty);
        body.Children.Add(list);
        CompositionTarget target = new() { TargetName = "project-list", Content = body };
        target.Classes.Add("projects");
        // With horizontal scrolling disabled, content is measured to the sidebar width, so long
        // project names trim with an ellipsis rather than scrolling.
        ScrollViewer view = new()
        {
            Content = target,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        // Project headers and bodies register themselves on this surface through SetSource and
        // SetProjectBlock.
        SidebarOrderSurface.Attach(view, sessions, sessionCommands, notifications);
        Content = view;
    }

    /// <summary>
    /// The projects to show, in order.
    /// </summary>
    public IReadOnlyList<ProjectRoster> Projects
    {
        set
        {
            // Only the ordered ids are compared, so a roster whose ids and order match the current
            // list refreshes nothing here. Its contents still change through the navigation
            // subscription.
            ShownList<Guid> next = new(value.Select(roster => roster.Project.Id));
            if (next == projects)
            {
                return;
            }
            projects = next;
            Refresh();
        }
    }
    /// <summary>
    /// Any change to navigation, sidebar state or command state is a source that can cause another
    /// read.
    /// </summary>
    protected override IEnumerable<UiChangeSubscription> Owners =>
        [new(sessions.NavigationChanges.SubscribeChangesAsync), new(state.SubscribeChangesAsync), new(commands.SubscribeChangesAsync)];

    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        SessionsNavigation navigation = sessions.Navigation;
        List<ProjectShown> blocks = new();
        foreach (Guid id in projects)
        {
            // A project that is in the id list but not in the current navigation, for example one
            // just deleted, is skipped instead of being shown empty.
            ProjectRoster? roster = navigation.Roster(id);
            if (roster is null)
            {
                continue;
            }
            SessionCommandFailure? failed = commands.Failure;
            // A failed open takes priority. For example, if opening session X fails in project B,
            // block B selects X, and every other block selects nothing, even one that has an
            // active row. With no such failure, each block selects its first active row.
            Guid? selected = failed is { Opening: true }
                ? roster.Rows.FirstOrDefault(
                        session => session.Id == failed.SessionId)?.Id
                : roster.Rows
                    .FirstOrDefault(session => session.Snapshot?.IsActive == true)?.Id;
            Project project = roster.Project;
            bool collapsed = state.IsCollapsed(project);
            blocks.Add(new ProjectShown(
                project.Id,
                project.Name,
                project.WorkingDirectory,
                project.Icon,
                project.Color,
                project.SessionId,
                collapsed,
                project.Directories.Count,
                roster.Working,
                roster.Attention,
                selected,
                // A collapsed block shows none of its conversations: they
                // still belong to the project, only out of sight.
                collapsed
                    ? ShownList<SessionLine>.Empty
                    : Lines(roster)));
        }
        // All reads are synchronous, so the result is wrapped in a completed task.
        return Task.FromResult<Shown>(
            new Shown(new ShownList<ProjectShown>(blocks)));
    }
    protected override void Render(Shown previous, Shown current)
    {
        empty.IsVisible = current.Projects.Count == 0;
        // Blocks are matched to snapshots by project id, so a project whose data is unchanged
        // keeps its controls.
        blocks.Apply(list.Children, current.Projects);
    }

    /// <summary>
    /// A project's conversations in the order the block shows them: each
    /// conversation, and under it the conversations its agents own, walked
    /// in tree order so a parent always precedes its children.
    /// </summary>
    private ShownList<SessionLine> Lines(ProjectRoster roster)
    {
        // Workers of the project's own conversation come first, as indented lines with no lead of
        // their own.
        List<SessionLine> lines = roster
            .WorkersOf(roster.Project.SessionId)
            .Select(worker => new SessionLine(worker.Id, Worker: true, SessionLead.None))
            .ToList();
        // If any top-level session has workers, the sessions without workers get a spacer so they
        // line up with the ones that have a twist.
        bool anyAgents = roster.Sessions.Any(
            session => roster.WorkersOf(session.Id).Count > 0);
        foreach (SessionRowView session in roster.Sessions)
        {
            IReadOnlyList<SessionRowView> workers = roster.WorkersOf(session.Id);
            bool collapsed = state.IsSessionCollapsed(session.Id);
            // For example, a session with two workers that is collapsed gets Collapsed and its
            // workers are left out. A session with no workers gets Spacer when another session has
            // workers, and None when no session does.
            SessionLead lead =
                workers.Count > 0 ? collapsed ? SessionLead.Collapsed : SessionLead.Expanded
                : anyAgents ? SessionLead.Spacer
                : SessionLead.None;
            lines.Add(new SessionLine(session.Id, Worker: false, lead));
            if (workers.Count > 0 && !collapsed)
            {
                lines.AddRange(
                    workers.Select(worker => new SessionLine(worker.Id, Worker: true, SessionLead.None)));
            }
        }
        return new ShownList<SessionLine>(lines);
    }

    /// <summary>
    /// The project for an id as the current roster carries it, because
    /// sidebar-owned settings action targets present state from the active
    /// runtime rather than their construction-time snapshot.
    /// </summary>
    private Project? ProjectOf(Guid id)
        => sessions.Navigation.Roster(id)?.Project;

    /// <summary>
    /// The text is empty because the icon replaces the content. The same string is used for the
    /// tooltip and the automation name, so an icon-only button still has a name.
    /// </summary>
    internal static Button IconButton(Control content, string name, Action click)
    {
        Button button = Forms.Button(string.Empty, "ghost", click);
        button.Content = content;
        button.Classes.Add("icon");
        ToolTip.SetTip(button, name);
        AutomationProperties.SetName(button, name);
        return button;
    }
    /// <summary>
    /// The edit and delete actions look the project up at click time and do nothing if it has left
    /// the roster. New session uses the id directly.
    /// </summary>
    private ContextMenu Menu(Guid projectId)
    {
        ContextMenu menu = new();
        MenuItem create = new() { Header = "New session" };
        create.Click += (_, _) => commands.NewInProjectAsync(projectId);
        MenuItem edit = new() { Header = "Project properties…" };
        edit.Click += (_, _) =>
        {
            Project? project = ProjectOf(projectId);
            if (project is not null)
            {
                state.Edit(project);
            }
        };
        MenuItem delete = new() { Header = "Delete project…" };
        delete.Classes.Add("destructive");
        delete.Click += (_, _) =>
        {
            Project? project = ProjectOf(projectId);
            if (project is not null)
            {
                state.ConfirmDelete(project);
            }
        };
        menu.Items.Add(create);
        menu.Items.Add(edit);
        menu.Items.Add(new Separator());
        menu.Items.Add(delete);
        return menu;
    }

    /// <summary>
    /// One updatable project block. Its sessions are keyed by id, so reordering
    /// within the same set reuses each item and removing one removes only it.
    /// </summary>
    private sealed class ProjectBlock
    {
        private readonly ProjectTree tree;
        private readonly Guid id;
        private readonly Button twist = new() { Content = new Icon { Source = AppIcons.Chevron, Width = 11, Height = 11 } };
        private readonly Icon icon = Glyphs.Project();
        private readonly TextBlock name = Forms.Text(string.Empty, "project-name");
        /// <summary>
        /// Shows the working flag and attention level from each snapshot.
        /// </summary>
        private readonly StateGlyphs state = new("A session is working");
        private readonly Border bar;
        private readonly Border header;
        private readonly StackPanel stack = new();
        private readonly TextBlock directories = Forms.Text(string.Empty, "project-dirs");
        /// <summary>
        /// Single selection, because ReadAsync picks at most one row per block.
        /// </summary>
        private readonly ListBox sessions = new() { SelectionMode = SelectionMode.Single };
        private readonly KeyedViews<Guid, SessionLine, ListBoxItem> items;

        /// <summary>
        /// The last project shown, so a click acts on what the user sees
        /// rather than on state a notification changed after the render.
        /// </summary>
        private ProjectShown? shown;
        public ProjectBlock(ProjectTree tree, Guid projectId)
        {
            this.tree = tree;
            id = projectId;
            // Items are keyed by session id. The item's Tag keeps that id for SelectionChanged,
            // and the worker class is set only when the item is created.
            items = new KeyedViews<Guid, SessionLine, ListBoxItem>(
                line => line.Id,
                line =>
                {
                    SessionLineView view = new(tree, projectId, line);
                    ListBoxItem item = new() { Content = view, Tag = line.Id };
                    item.Classes.Set("worker", line.Worker);
                    return item;
                },
                (item, line) => ((SessionLineView)item.Content!).Show(line));
            twist.Classes.Add("twist");
            // Toggling uses the current project. A click after the project has gone does nothing.
            twist.Click += (_, _) =>
            {
                Project? loaded = tree.ProjectOf(projectId);
                if (loaded is not null)
                {
                    tree.state.ToggleCollapsedAsync(loaded);
                }
            };
            name.TextWrapping = TextWrapping.NoWrap;
            name.TextTrimming = TextTrimming.CharacterEllipsis;

            StackPanel left = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center,
            };
            left.Children.Add(twist);
            left.Children.Add(icon);
            StackPanel right = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center,
            };
            right.Children.Add(state);
            right.Children.Add(IconButton(new Icon { Source = AppIcons.Settings }, "Edit project", () =>
            {
                Project? loaded = tree.ProjectOf(projectId);
                if (loaded is not null)
                {
                    tree.state.Edit(loaded);
                }
            }));
            right.Children.Add(IconButton(new Icon { Source = AppIcons.Plus }, "New session in this project", () => tree.commands.NewInProjectAsync(projectId)));
            DockPanel row = new();
            DockPanel.SetDock(left, Dock.Left);
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(left);
            row.Children.Add(right);
            row.Children.Add(name);
            bar = new Border { Child = row };
            bar.Classes.Add("project-bar");
            // Taps that start inside a button are ignored, because twist, settings and new-session
            // buttons handle their own clicks.
            bar.Tapped += (_, args) =>
            {
                if (args.Source is Visual control
                    && control.FindAncestorOfType<Button>(includeSelf: true) is not null)
                {
                    return;
                }
                ProjectShown? showing = shown;
                if (showing is null)
                {
                    return;
                }
                // Selects the project's own conversation from the last rendered snapshot. Nothing
                // happens when it has none (an empty id) or when it is already selected.
                if (showing.ConversationId != Guid.Empty
                    && showing.Selected != showing.ConversationId)
                {
                    _ = tree.commands.SelectAsync(showing.ConversationId);
                }
            };
            // Scoping the header to this project lets composition content target this header.
            header = new Border
            {
                Child = new CompositionTarget
                {
                    TargetName = "project-header",
                    Scope = new SurfaceScopeContext(projectId, null),
                    Content = bar,
                },
            };
            ContextMenu menu = tree.Menu(projectId);
            // The path is read when the menu item is used, so it reflects the current working
            // directory, or null if the project is gone.
            RowCopy.Add(menu, header, ("Copy path", () => Task.FromResult(tree.ProjectOf(projectId)?.WorkingDirectory)));
            header.ContextMenu = menu;
            TextSelection.SetMode(header, TextSelectionMode.Row);
            // The header is the drag source for reordering. The project id is passed in both id
            // positions.
            SidebarOrderSurface.SetSource(header, new SidebarOrderItem(
                SidebarOrderKind.Project,
                projectId,
                projectId));

            sessions.Classes.Add("session-tree");
            // This also fires when Update assigns SelectedItem. Comparing against the rendered
            // Selected id stops that programmatic change from issuing a second select.
            sessions.SelectionChanged += (_, _) =>
            {
                if (sessions.SelectedItem is ListBoxItem item && item.Tag is Guid selected
                    && selected != shown?.Selected)
                {
                    tree.commands.SelectAsync(selected);
                }
            };
            Border body = new() { Child = stack };
            // Registers the block's body with the order surface under this project's id.
            SidebarOrderSurface.SetProjectBlock(body, projectId);
            // Tag = this is what the tree's update callback casts back to a ProjectBlock.
            Target = new CompositionTarget
            {
                TargetName = "project",
                Scope = new SurfaceScopeContext(projectId, null),
                Content = body,
                Tag = this,
            };
        }
        public CompositionTarget Target { get; }
        public void Update(ProjectShown current)
        {
            // Stored before any control changes, so tap and selection handlers that fire during
            // this update compare against the new snapshot.
            shown = current;

            twist.Classes.Set("collapsed", current.Collapsed);
            ToolTip.SetTip(twist, current.Collapsed ? "Expand" : "Collapse");
            name.Text = current.Name;
            ToolTip.SetTip(name, current.WorkingDirectory);
            Glyphs.ShowProject(icon, current.Icon, current.Color);
            state.Show(current.Working, current.Level);
            // The bar is highlighted when the selected row is the project's own conversation.
            bar.Classes.Set("active", current.Selected == current.ConversationId);

            // The children are rebuilt on every update: always the header, and only when expanded
            // the directory count and the session list. A collapsed block skips items.Apply, so
            // its list keeps its old items while it is out of the stack.
            List<Control> children = [header];
            if (!current.Collapsed)
            {
                // A project with one directory shows no count. With three directories the text
                // reads "3 directories".
                if (current.Directories > 1)
                {
                    directories.Text = $"{current.Directories} directories";
                    children.Add(directories);
                }
                items.Apply(sessions.Items, current.Sessions);
                // Null when nothing is selected or when the selected id has no item in this block,
                // which clears the list's selection.
                ListBoxItem? tracked = current.Selected is { } selected
                    ? items.Find(selected)
                    : null;
                // Assigning only on a difference avoids raising SelectionChanged for a selection
                // that is already shown.
                if (sessions.SelectedItem != (object?)tracked)
                {
                    sessions.SelectedItem = tracked;
                }
                children.Add(sessions);
            }
            KeyedChildren.Apply(stack.Children, children);
        }
    }

    /// <summary>
    /// The whole sidebar snapshot that Render receives: one ProjectShown per project that still has
    /// a roster, in setter order.
    /// </summary>
    public sealed record Shown(ShownList<ProjectShown> Projects);

    /// <summary>
    /// One project as the block for it next shows it: its state, its rows, and
    /// which of them should be selected, read from a single roster so the
    /// pieces agree.
    /// </summary>
    public sealed record ProjectShown(
        Guid Id,
        string Name,
        string WorkingDirectory,
        string Icon,
        string Color,
        Guid ConversationId,
        bool Collapsed,
        int Directories,
        bool Working,
        Attention Level,
        Guid? Selected,
        ShownList<SessionLine> Sessions);

    /// <summary>
    /// One line of the project's session tree, a top-level conversation or an
    /// agent's conversation indented under it.
    /// </summary>
    public sealed record SessionLine(Guid Id, bool Worker, SessionLead Lead);

    /// <summary>
    /// One line of a project's sessions with its hierarchy drawn in, built once
    /// per conversation. Showing the next lineup swaps the twist's class and the
    /// label, rather than discarding the row.
    /// </summary>
    private sealed class SessionLineView : DockPanel
    {
        private readonly ProjectTree tree;
        private readonly SessionRow row;
        private Button? twist;
        private Control? spacer;
        public SessionLineView(ProjectTree tree, Guid projectId, SessionLine line)
        {
            this.tree = tree;
            // When navigation has no row for the id, a placeholder with an empty title and no
            // snapshot is used so the row can still be built.
            SessionRowView view = tree.sessions.Navigation.Row(line.Id)
                ?? new SessionRowView(line.Id, projectId, string.Empty, false, null, new SessionAttention(false, false, false));
            // Worker rows are built as not orderable; only top-level sessions take part in
            // reordering.
            row = new SessionRow(tree.sessions, tree.sessionCommands, tree.state, view, orderable: !line.Worker);
            Show(line);
        }
        public void Show(SessionLine line)
        {
            // The twist and spacer are each created once and reused. Passing from Expanded to
            // Collapsed only changes the twist's class and tooltip.
            Control? indent = line.Lead switch
            {
                SessionLead.Expanded or SessionLead.Collapsed => Twist(line),
                SessionLead.Spacer => spacer ??= new Control { Width = 18 },
                _ => null,
            };
            if (indent is not null)
            {
                DockPanel.SetDock(indent, Dock.Left);
            }
            // Applying the list reuses the row control and adds, keeps or drops the leading indent
            // control.
            KeyedChildren.Apply<Control>(
                Children,
                indent is null ? [row] : [indent, row]);
        }
        private Button Twist(SessionLine line)
        {
            if (twist is null)
            {
                // The click handler captures the id of the first line shown. The view is keyed by
                // that id, so later lines carry the same one.
                twist = new Button
                {
                    Content = new Icon { Source = AppIcons.Chevron, Width = 11, Height = 11 },
                    VerticalAlignment = VerticalAlignment.Center,
                };
                twist.Classes.Add("twist");
                twist.Classes.Add("session-twist");
                Guid id = line.Id;
                twist.Click += (_, _) => tree.state.ToggleSessionCollapsed(id);
            }
            // Collapsed means the workers are hidden, so the tooltip offers to show them.
            bool collapsed = line.Lead == SessionLead.Collapsed;
            twist.Classes.Set("collapsed", collapsed);
            ToolTip.SetTip(twist, collapsed ? "Show workers" : "Hide workers");
            AutomationProperties.SetName(twist, collapsed ? "Show workers" : "Hide workers");
            return twist;
        }
    }
}
