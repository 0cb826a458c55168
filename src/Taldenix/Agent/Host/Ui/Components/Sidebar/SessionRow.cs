using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaControl = Avalonia.Controls.Control;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Icons;

namespace Taldenix.Agent.Host.Ui.Components.Sidebar;

/// <summary>One agent conversation in the roster.</summary>
public sealed class SessionRow : Watching<SessionRow.Shown>
{
    /// <summary>
    /// Tooltip and automation name of the background-work icon.
    /// </summary>
    private const string WorkersWorking = "Background workers working";

    private readonly ISessionsView sessions;
    private readonly ISessionCommands commands;
    private readonly ProjectSidebarState state;
    private readonly bool orderable;
    private readonly CompositionTarget target;
    private readonly Border row;
    private readonly TextBlock title;
    private readonly StateGlyphs glyphs;
    private readonly Icon workers;
    private SessionRowView view;
    private Shown current;
    private TextBox? renaming;
    private readonly MenuItem rename;
    private readonly Separator deleteSeparator;
    private readonly MenuItem delete;

    /// <param name="orderable">
    /// Whether this row takes part in sidebar drag ordering.
    /// </param>
    public SessionRow(
        ISessionsView sessions,
        ISessionCommands commands,
        ProjectSidebarState state,
        SessionRowView view,
        bool orderable)
    {
        this.sessions = sessions;
        this.commands = commands;
        this.state = state;
        this.view = view;
        this.orderable = orderable;
        title = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Classes.Add("session-title");
        ToolTip.SetTip(title, "Double-click to rename");
        title.DoubleTapped += (_, args) => { args.Handled = true; StartRename(); };
        // Its own small slot between the title and the state glyph. Hidden when idle.
        glyphs = new StateGlyphs("Working");
        workers = new Icon
        {
            Source = AppIcons.BackgroundWork,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            IsVisible = false
        };
        // Spoken as its own thing, not entangled with the title or the state
        // glyph — assistive technology announces the activity by name instead
        // of silently reading past it.
        ToolTip.SetTip(workers, WorkersWorking);
        AutomationProperties.SetName(workers, WorkersWorking);
        // Both glyphs dock right in the order they are added, so the state glyph ends up at the
        // far right, the workers icon sits left of it, and the title fills the rest.
        DockPanel.SetDock(glyphs, Dock.Right);
        DockPanel.SetDock(workers, Dock.Right);

        rename = new MenuItem { Header = "Rename" };
        deleteSeparator = new Separator();
        delete = new MenuItem { Header = "Delete…" };

        var body = new DockPanel();
        body.Children.Add(glyphs);
        body.Children.Add(workers);
        // The title is added last so it takes the remaining fill space. Rename swaps it out the
        // same way, by removing it and adding the editor at the end.
        body.Children.Add(title);

        row = new Border { Child = body };
        row.Classes.Add("session");
        if (orderable)
        {
            // The whole row is the drag area, except the inline rename editor,
            // which clears this while it is up.
            SidebarOrderSurface.SetSource(row,
                new SidebarOrderItem(SidebarOrderKind.Session, view.Id, view.ProjectId));
        }
        row.ContextMenu = Menu();
        // The initial state is applied before the watch's first read, so the row is never blank.
        Show(Read(sessions.Navigation, view));

        target = new CompositionTarget
        {
            TargetName = "session-row",
            Scope = new SurfaceScopeContext(view.ProjectId, view.Id),
            Content = row
        };
        target.Classes.Add("session-composition");
        Content = target;
    }

    /// <summary>The conversation this row navigates to.</summary>
    public System.Guid SessionId => view.Id;

    protected override IEnumerable<UiChangeSubscription> Owners => [new(sessions.NavigationChanges.SubscribeChangesAsync)];

    // The watch's own read: resolve the live row (so the watch tracks renames),
    // then project the state to show.
    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        // If the roster no longer holds this id, the last known view is kept, so the row still
        // shows something rather than failing.
        view = sessions.Navigation.Row(view.Id) ?? view;
        return Task.FromResult(Read(sessions.Navigation, view));
    }

    protected override void Render(Shown previous, Shown current) => Show(current);

    private static Shown Read(SessionsNavigation navigation, SessionRowView view) => new(
        Title: view.Title,
        Active: view.Snapshot?.IsActive == true,
        Busy: view.Attention.Busy,
        WorkersBusy: navigation.Roster(view.ProjectId)?.WorkersOf(view.Id)
            .Any(worker => worker.Attention.Busy) == true,
        Level: view.Attention.Level,
        WorkspacePending: view.Snapshot?.WorkspacePending == true,
        // A project's own conversation cannot be deleted from its row.
        Deletable: view.Snapshot is { Kind: not ConversationKind.Project });

    private void Show(Shown shown)
    {
        current = shown;
        row.Classes.Set("active", shown.Active);
        // An open editor owns the title text. Overwriting it here would replace what the user is
        // typing.
        if (renaming is null) title.Text = shown.Title;
        glyphs.Show(shown.Busy, shown.Level);
        workers.IsVisible = shown.WorkersBusy;
        rename.IsEnabled = !shown.WorkspacePending;
        deleteSeparator.IsVisible = shown.Deletable;
        delete.IsVisible = shown.Deletable;
    }

    /// <summary>The state one row shows; <see cref="Show"/> applies it.</summary>
    public sealed record Shown(
        string Title, bool Active, bool Busy, bool WorkersBusy, Attention Level, bool WorkspacePending, bool Deletable);

    private ContextMenu Menu()
    {
        var menu = new ContextMenu();
        rename.Click += (_, _) => StartRename();
        var archive = new MenuItem { Header = "Archive" };
        // Archiving runs without waiting for the result. The view id is read when the item is
        // clicked, so it follows the latest view.
        archive.Click += (_, _) => _ = commands.ArchiveSessionAsync(view.Id);
        delete.Classes.Add("destructive");
        delete.Click += (_, _) => state.ConfirmDelete(view);
        menu.Items.Add(rename);
        menu.Items.Add(archive);
        menu.Items.Add(deleteSeparator);
        menu.Items.Add(delete);
        RowCopy.Add(menu, row,
            ("Copy session id", () => Task.FromResult(view.Id.ToString("D"))));
        return menu;
    }

    /// <summary>
    /// Double-click the title, or Rename from the context menu: the title swaps
    /// for an editor in place. Enter and focus loss rename; Escape cancels.
    /// </summary>
    private void StartRename()
    {
        // Both Double-click and the Rename menu item land here, so a second call while an editor
        // is already up is ignored. A pending workspace change also blocks renaming, matching the
        // disabled menu item.
        if (current?.WorkspacePending == true || renaming is not null) return;
        var editor = new TextBox { Text = view.Title };
        editor.Classes.Add("rename");
        editor.AddHandler(InputElement.KeyDownEvent, (_, args) =>
        {
            if (args.Key == Key.Enter) _ = CommitAsync();
            if (args.Key == Key.Escape) EndRename();
            // Only Enter and Escape are consumed. Other keys still reach the text box for normal
            // editing, since this handler runs on the tunnel pass before it.
            args.Handled = args.Key is Key.Enter or Key.Escape;
        }, RoutingStrategies.Tunnel);
        // Enter commits and then removes the editor, which can also raise focus loss. CommitAsync
        // returns early on that second call because renaming is already cleared.
        editor.LostFocus += (_, _) => _ = CommitAsync();
        // Pressing in the editor must not bubble up to the row's own handling.
        editor.AddHandler(InputElement.PointerPressedEvent,
            (_, args) => args.Handled = true, RoutingStrategies.Bubble);
        renaming = editor;
        // Dragging is switched off while the editor is up, so text selection with the pointer does
        // not start a reorder.
        if (orderable) SidebarOrderSurface.SetSource(row, null);
        var body = (DockPanel)row.Child!;
        body.Children.Remove(title);
        // Focus and selection wait until the editor is in the visual tree. Focusing a detached
        // control would have no effect. The handler goes on before the editor is added, since a
        // row already on screen attaches it during Add.
        editor.AttachedToVisualTree += (_, _) =>
        {
            editor.Focus();
            editor.SelectAll();
        };
        body.Children.Add(editor);
    }

    private void EndRename()
    {
        if (renaming is not { } editor) return;
        renaming = null;
        var body = (DockPanel)row.Child!;
        body.Children.Remove(editor);
        body.Children.Add(title);
        if (orderable)
        {
            // Dragging is restored with the current view's id and project, the same item the
            // constructor sets.
            SidebarOrderSurface.SetSource(row,
                new SidebarOrderItem(SidebarOrderKind.Session, view.Id, view.ProjectId));
        }
        // The title is taken from the view rather than the last shown state, because Show skips
        // title updates while renaming.
        title.Text = view.Title;
    }

    private async Task CommitAsync()
    {
        if (renaming is not { } editor) return;
        var text = editor.Text ?? string.Empty;
        // The editor text is read before EndRename removes the editor, so a later focus loss or
        // key press finds renaming null and cannot commit twice.
        EndRename();
        // Only a non-blank title that differs from the current one is sent. For example, "  " or
        // an unchanged title just closes the editor, and a row without a snapshot never renames.
        if (view.Snapshot is { } snapshot
            && text.Trim().Length > 0
            && text != snapshot.Title)
        {
            // The update carries the snapshot's revision, so the change is tied to the state this
            // row last read. The title is sent as typed, untrimmed.
            await commands.UpdateSessionAsync(
                new SessionUpdate(snapshot.Id, snapshot.Revision) { Title = text });
        }
    }
}
