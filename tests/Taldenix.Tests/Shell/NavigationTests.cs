/*
 * Headless Avalonia tests of the navigation sidebar surface, driven through its real controls
 * against a fake sessions service. Each UI test opens the surface with a fake whose named methods
 * append a label to a list, then publishes a roster through SessionsRelay before touching the UI.
 * It waits for the window to settle and drives context-menu items, keys and buttons. Assertions
 * check both what is on screen and the exact order of recorded remote calls. The last test builds
 * the sidebar state alone to check its starting tab.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Components.Sidebar;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using Taldenix.Tests.Remote;
using Xunit;

namespace Taldenix.Tests.Shell;

public sealed class NavigationTests
{
    /// <summary>
    /// The navigation sidebar (NavigationPlugin's "navigation" surface) lists what the sessions role publishes;
    /// a session renamed from its row's menu is renamed with Enter and left as it was with Escape, and Delete…
    /// asks first and deletes only once confirmed.
    /// </summary>
    [Fact]
    public Task Sessions_are_listed_renamed_with_Enter_or_Escape_and_deleted_after_confirming() => UiSession.Run(async () =>
    {
        // Each fake call appends one label, so the assertions check which remote calls happened
        // and their order. A missing call or an extra one shows up as a list mismatch.
        var calls = new List<string>();
        // Only the two named methods have handlers. The factory mounts the surface with a
        // SurfaceMount and a ProjectSidebarState built from the window's provider.
        await using var window = await PluginSurfaces.OpenAsync<NavigationSurface>(RemoteFake.Of<ICoreSessions>(
            ("UpdateSessionAsync", args => { calls.Add("rename " + ((SessionUpdate)args[0]!).Title); return Task.FromResult<SessionUpdateResult>(null!); }),
            ("DeleteSessionAsync", args => { calls.Add("delete"); return Task.CompletedTask; })),
            (provider, _) => [new SurfaceMount(), ActivatorUtilities.CreateInstance<ProjectSidebarState>(provider)]);
        // The assertions below expect this project's name, Orchard, and this session's title,
        // Pears, to be on screen.
        var (project, session) = PluginSurfaces.Pears();
        // One project holding one row, with that project and session as current; until a roster is
        // published the sidebar lists nothing.
        window.Provider.GetRequiredService<SessionsRelay>().PublishComplete(new SessionsNavigation(
            [new ProjectRoster(project, [new SessionRowView(session.Id, project.Id, session.Title, true, session, new SessionAttention(false, false, false))], [], Attention.None, false)],
            project.Id, session.Id, null, null), []);
        // With a predicate, SettleAsync keeps letting UI work run until the condition holds;
        // without one, it just drains pending work.
        await window.SettleAsync(() => window.Shown().Contains("Pears"));
        Assert.Contains("Orchard", window.Shown());
        Assert.Contains("Pears", window.Shown());

        // Single also checks that the published roster produced exactly one session row.
        var row = window.Window.GetVisualDescendants().OfType<Border>().Single(border => border.Classes.Contains("session"));
        // Raises Click directly on the menu item matched by its header, without opening the
        // context menu.
        void Choose(string item) => row.ContextMenu!.Items.OfType<MenuItem>().Single(menu => Equals(menu.Header, item)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Re-queried on each use rather than held, so each call finds the rename box shown at that
        // moment.
        TextBox Editor() => window.Window.GetVisualDescendants().OfType<TextBox>().Single(box => box.Classes.Contains("rename"));

        Choose("Rename");
        await window.SettleAsync();
        // Focus first, so the key press below reaches the editor.
        Editor().Focus();
        Editor().Text = "Ripe pears";
        // Enter commits the edit, giving the single recorded call "rename Ripe pears".
        window.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await window.SettleAsync();
        Choose("Rename");
        await window.SettleAsync();
        Editor().Focus();
        Editor().Text = "Rotten pears";
        // Escape abandons "Rotten pears", so no second rename is recorded at the assertion below.
        window.Window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        await window.SettleAsync();
        Assert.Equal(["rename Ripe pears"], calls);
        // The fake republishes nothing after the rename, so the row still shows the published
        // title.
        Assert.Contains("Pears", window.Shown());

        // "Delete…" only opens a confirmation; the unchanged list below shows nothing was deleted
        // yet.
        Choose("Delete…");
        await window.SettleAsync(() => window.Shown().Contains("Cancel"));
        Assert.Equal(["rename Ripe pears"], calls);
        // Other controls may also carry "Delete"; only the visible confirmation button is clicked.
        window.Window.GetVisualDescendants().OfType<Button>().Single(button => button.IsEffectivelyVisible && Equals(button.Content, "Delete"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The delete arrives asynchronously after the click, so wait until it is recorded.
        await window.SettleAsync(() => calls.Count > 1);
        Assert.Equal(["rename Ripe pears", "delete"], calls);
    });

    /// <summary>
    /// Rename on a row already on screen: the editor comes up focused with the whole title selected, so typing replaces
    /// it (its focus handler was added after the editor had attached, and never ran).
    /// </summary>
    [Fact]
    public Task Rename_on_a_shown_row_focuses_the_editor_with_the_title_selected() => UiSession.Run(async () =>
    {
        // No handlers are needed; this test only looks at the editor's focus and selection.
        await using var window = await PluginSurfaces.OpenAsync<NavigationSurface>(RemoteFake.Of<ICoreSessions>(),
            (provider, _) => [new SurfaceMount(), ActivatorUtilities.CreateInstance<ProjectSidebarState>(provider)]);
        var (project, session) = PluginSurfaces.Pears();
        window.Provider.GetRequiredService<SessionsRelay>().PublishComplete(new SessionsNavigation(
            [new ProjectRoster(project, [new SessionRowView(session.Id, project.Id, session.Title, true, session, new SessionAttention(false, false, false))], [], Attention.None, false)],
            project.Id, session.Id, null, null), []);
        await window.SettleAsync(() => window.Shown().Contains("Pears"));
        var row = window.Window.GetVisualDescendants().OfType<Border>().Single(border => border.Classes.Contains("session"));
        row.ContextMenu!.Items.OfType<MenuItem>().Single(menu => Equals(menu.Header, "Rename")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await window.SettleAsync();

        var editor = window.Window.GetVisualDescendants().OfType<TextBox>().Single(box => box.Classes.Contains("rename"));
        // Focused with the whole title selected, typed text replaces "Pears" instead of being
        // appended to it.
        Assert.True(editor.IsFocused);
        Assert.Equal("Pears", editor.SelectedText);
    });

    /// <summary>
    /// "Add project" adds the folder picked in the dialog as a project and starts a session in it; a session
    /// dropped before the first row of its project is saved there, and a drop that moves nothing saves nothing.
    /// </summary>
    [Fact]
    public Task A_picked_folder_becomes_a_project_with_a_session_and_a_dropped_session_is_saved_in_its_place() => UiSession.Run(async () =>
    {
        var calls = new List<string>();
        // The fake picker returns this folder, so the first expected call is "add " followed by
        // this path.
        var folder = Directory.CreateTempSubdirectory("quinces-").FullName;
        var (project, pears) = PluginSurfaces.Pears();
        await using var window = await PluginSurfaces.OpenAsync<NavigationSurface>(RemoteFake.Of<ICoreSessions>(
            ("AddProjectAsync", args =>
            {
                // Echoes the requested name and folder back under the known project id. The
                // following CreateSessionAsync is then expected to get that id and record "create
                // in it".
                var create = (ProjectCreate)args[0]!;
                calls.Add("add " + create.WorkingDirectory);
                return Task.FromResult(new ProjectSnapshot(project.Id, create.Name, create.WorkingDirectory, [], "", null!, default, false, 1));
            }),
            ("CreateSessionAsync", args => { calls.Add("create in " + ((Guid)args[0]! == project.Id ? "it" : "another")); return Task.FromResult(pears); }),
            ("SelectSessionAsync", args => { calls.Add("select"); return Task.FromResult(SessionSelectionOutcome.Selected); }),
            ("ReorderSessionAsync", args => { calls.Add($"move to {args[1]}"); return Task.FromResult(new RosterReorderResult(RosterReorderStatus.Applied, (int)args[1]!)); })),
            (provider, _) => [new SurfaceMount(), ActivatorUtilities.CreateInstance<ProjectSidebarState>(provider)],
            services => services.AddSingleton(RemoteFake.Of<Taldenix.Agent.Host.Core.IFilePicker>(("PickFolderAsync", _ => Task.FromResult<string?>(folder)))));
        // The sessions role has published (the sidebar's commands wait for it): Orchard with two sessions.
        SessionRowView Row(Guid id, string title) => new(id, project.Id, title, true, pears with { Id = id, Title = title }, new SessionAttention(false, false, false));
        // Roster order is [first "Quinces", second "Medlars"].
        var (first, second) = (Guid.NewGuid(), Guid.NewGuid());
        window.Provider.GetRequiredService<SessionsRelay>().PublishComplete(new SessionsNavigation(
            [new ProjectRoster(project, [Row(first, "Quinces"), Row(second, "Medlars")], [], Attention.None, false)], project.Id, first, null, null), []);
        await window.SettleAsync(() => window.Shown().Contains("Medlars"));

        window.Window.GetVisualDescendants().OfType<Button>().Single(button => Avalonia.Automation.AutomationProperties.GetName(button) == "Add project")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Add project performs add, then create, then select, so wait for all three before
        // comparing.
        await window.SettleAsync(() => calls.Count >= 3);
        Assert.Equal(["add " + folder, "create in it", "select"], calls);

        // Cleared so the assertion below sees only the calls made by the two drops.
        calls.Clear();
        var sessions = window.Provider.GetRequiredService<ISessionsView>();
        var commands = window.Provider.GetRequiredService<ISessionCommands>();
        var notifications = window.Provider.GetRequiredService<NotificationRouter>();
        // Dropping Medlars (index 1) before Quinces (index 0) moves it to index 0. args[1] is that
        // index, so "move to 0" is recorded.
        await SidebarOrderSurface.DropAsync(sessions, commands, notifications, new SidebarOrderItem(SidebarOrderKind.Session, second, project.Id), first, SidebarDropPlacement.Before);
        // The fake republishes nothing, so the order is still [first, second]. Placing first
        // before second leaves it at index 0, which moves nothing and must record no call.
        await SidebarOrderSurface.DropAsync(sessions, commands, notifications, new SidebarOrderItem(SidebarOrderKind.Session, first, project.Id), second, SidebarDropPlacement.Before);
        Assert.Equal(["move to 0"], calls);
    });

    /// <summary>A fresh sidebar state, before any tab is chosen or any reconcile, is on the projects tab.</summary>
    [Fact]
    public void A_fresh_sidebar_state_selects_the_projects_tab()
    {
        // Built directly with a no-op logger factory and no provider, so no tab has been chosen
        // and nothing has reconciled.
        using var state = new ProjectSidebarState(null!, Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
        Assert.Equal("projects", state.TabKey);
    }
}
