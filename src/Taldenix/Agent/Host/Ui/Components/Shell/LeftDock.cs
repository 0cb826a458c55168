/*
 * Builds the left dock pane: a switcher bar, made of a menu button and a title, sits on top of a
 * panel strip whose leading body is the core navigation view. ReadAsync merges the dock host's
 * catalogued contributions with its open panels into one entry list, and the first time the saved
 * panel appears in that list it re-opens it. Render stores those entries and updates the switcher
 * and title. The flyout menu is rebuilt from the stored entries each time it opens. Layout and
 * sidebar state come from the shell, and change subscriptions are supplied for the host, the
 * layout and the sidebar.
 */
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

/// <summary>
/// Holds the LeftDock pane. A slim switcher tops it to choose between a built-in
/// set (Projects today) and any panels contributed here by plugins. The built-in
/// set is the core.navigation view, which the panel strip shows as its leading body.
/// </summary>
public sealed class LeftDock : Watching<LeftDock.Shown>
{
    private readonly ShellContext shell;
    private readonly PluginDockHost host;
    private readonly DockPanelsView panels;
    private readonly Control projects;
    private readonly DockPanel switcher = new();
    private readonly TextBlock title = new();
    private readonly MenuFlyout menu = new();
    /// <summary>
    /// Entries from the last Render, read later by BuildMenu, Switchable and ProjectsShown; it
    /// starts empty, so the switcher is hidden until entries arrive.
    /// </summary>
    private ShownList<Entry> entries = ShownList<Entry>.Empty;
    /// <summary>
    /// Stays false until the saved target appears in a read, so every read retries the restore
    /// until then.
    /// </summary>
    private bool restored;

    public sealed record Shown(
        ShownList<Entry> Entries,
        bool ProjectsSelected,
        bool SidebarCollapsed);

    public sealed record Entry(
        ContributionKey Target,
        string Title,
        PluginPanelSnapshot? Panel);

    public LeftDock(ShellContext shell)
    {
        this.shell = shell;
        host = shell.Get<PluginDockHost>("left-panel");

        projects = new CoreDockView(shell, "core.navigation");
        projects.Classes.Add("left-dock-projects");

        panels = new DockPanelsView(
            shell,
            host,
            "left-panel",
            "left-dock-panels",
            "Left panel",
            "Left panels",
            true,
            false,
            PanelTabsOverflow.Scroll)
        {
            LeadingBody = projects,
            LeadingShown = () => true,
            LeadingActive = () => ProjectsShown
        };

        // Rebuilding on each opening keeps the radio checks in step with the latest render.
        menu.Opening += (_, _) => BuildMenu();

        var menuButton = new Button
        {
            Content = new Icon { Source = AppIcons.MoreVertical },
            Flyout = menu
        };

        menuButton.Classes.Add("left-dock-menu-button");
        ToolTip.SetTip(menuButton, "Switch the left panel");
        AutomationProperties.SetName(menuButton, "Switch the left panel");
        DockPanel.SetDock(menuButton, Dock.Left);

        title.Classes.Add("left-dock-title");

        switcher.Children.Add(menuButton);
        switcher.Children.Add(title);
        switcher.Classes.Add("left-dock-switcher");

        var root = new DockPanel();
        DockPanel.SetDock(switcher, Dock.Top);
        root.Children.Add(switcher);
        root.Children.Add(panels);

        Classes.Add("left-dock");
        Content = root;
    }

    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // The layout is initialized and awaited before the sidebar.
        await Layout.InitializeAsync(cancellationToken);
        await Sidebar.InitializeAsync();
    }

    protected override IEnumerable<UiChangeSubscription> Owners =>
        [new(host.SubscribeChangesAsync), new(Layout.SubscribeChangesAsync), new(Sidebar.SubscribeChangesAsync)];

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        var open = await host.GetSnapshotAsync(cancellationToken);
        var next = new List<Entry>();

        // Catalogued contributions come first; open instances only add panels
        // whose target no contribution declares.
        foreach (var item in await host.GetCatalogAsync(cancellationToken))
        {
            // When the catalog repeats a target, only its first item becomes an entry.
            if (next.Any(entry => entry.Target == item.Target))
            {
                continue;
            }

            // The open panel's title is preferred; the catalog display name is used only when no
            // panel with that target is open.
            var panel = open.FirstOrDefault(panel => panel.Target == item.Target);
            next.Add(new Entry(item.Target, panel?.Title ?? item.DisplayName, panel));
        }

        foreach (var panel in open)
        {
            if (!next.Any(entry => entry.Target == panel.Target))
            {
                next.Add(new Entry(panel.Target, panel.Title, panel));
            }
        }

        // The saved panel is restored once, on the first read that lists it.
        if (!restored)
        {
            var saved = Layout.Selected;

            // If nothing is saved, or the saved target is not listed yet, restored stays false and
            // the next read tries again.
            if (saved is not null
                && next.Any(entry => entry.Target == saved))
            {
                restored = true;

                // ShowAsync is called only when no open panel already has the saved target.
                if (!open.Any(panel => panel.Target == saved))
                {
                    await host.ShowAsync(saved, cancellationToken);
                }
            }
        }

        return new Shown(
            new ShownList<Entry>(next),
            Layout.ProjectsSelected,
            Sidebar.Collapsed);
    }

    protected override void Render(Shown previous, Shown current)
    {
        entries = current.Entries;
        switcher.IsVisible = Switchable;

        // Falls back to "Projects" when no entry has an active panel.
        title.Text = ProjectsShown
            ? "Projects"
            : entries.FirstOrDefault(entry => entry.Panel?.IsActive == true)?.Title ?? "Projects";

        // Lets the strip re-evaluate LeadingActive against the entries just stored.
        panels.RenderLeading();
    }

    private void BuildMenu()
    {
        menu.Items.Clear();

        var projects = new MenuItem
        {
            Header = "Projects",
            ToggleType = MenuItemToggleType.Radio,
            IsChecked = ProjectsShown
        };

        projects.Click += async (_, _) => await Layout.SelectProjectsAsync();

        menu.Items.Add(projects);

        foreach (var entry in entries)
        {
            var item = new MenuItem
            {
                Header = entry.Title,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = !ProjectsShown && entry.Panel?.IsActive == true
            };

            item.Click += async (_, _) =>
            {
                // Open panels are activated by id; catalogued entries with no open panel are shown
                // by target.
                if (entry.Panel is { } panel)
                {
                    await host.ActivateAsync(panel.Id);
                }
                else
                {
                    await host.ShowAsync(entry.Target);
                }
            };

            menu.Items.Add(item);
        }
    }

    private LeftDockLayout Layout
        => shell.Get<LeftDockLayout>();

    private SidebarLayout Sidebar
        => shell.Get<SidebarLayout>();

    /// <summary>
    /// False with no entries or a collapsed sidebar; either case hides the switcher.
    /// </summary>
    private bool Switchable
        => entries.Count > 0 && !Sidebar.Collapsed;

    /// <summary>
    /// Projects counts as shown when the layout selects it, when switching is unavailable, or when
    /// no panel is active. For example, with two entries, neither active, and the layout not
    /// selecting Projects, this is still true.
    /// </summary>
    private bool ProjectsShown
        => Layout.ProjectsSelected || !Switchable
            || !entries.Any(entry => entry.Panel?.IsActive == true);
}
