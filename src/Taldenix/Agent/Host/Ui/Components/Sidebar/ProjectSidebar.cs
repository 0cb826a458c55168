/*
 * Builds the projects sidebar and keeps it in step with session navigation, the sidebar state and
 * the layout. Owners subscribes to changes from those three sources. ReadAsync reconciles the
 * state against navigation, stores the filtered project list and returns a Shown snapshot. Render
 * applies that snapshot: it re-arranges the header when the collapsed flag flips, then feeds the
 * filtered projects to either the rail or the tab strip and tree. The header buttons are moved
 * between containers rather than rebuilt, so the same control instances stay in use across
 * collapse and expand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Components.Shell;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Components.Sidebar;

/// <summary>Projects sidebar: header, project tabs, body switching between the tree
/// and the collapsed rail.</summary>
public sealed class ProjectSidebar : Watching<ProjectSidebar.Shown>
{
	private readonly ISessionsView sessions;
	private readonly ISessionCommands sessionCommands;
	private readonly ProjectSidebarState state;
	private readonly SidebarLayout layout;
	private readonly SessionCommands commands;
	private readonly IFilePicker picker;

	private readonly ProjectTree tree;
	private readonly DockPanel tabbed = new();
	private readonly ProjectRail rail;
	private readonly ShellBrand brand;

	private readonly DockPanel top = new();
	private readonly StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
	private readonly Button add;
	private readonly Button toggle;
	private readonly Button settings;
	private readonly TextBlock settingsLabel = new() { Text = "Settings", VerticalAlignment = VerticalAlignment.Center };
	private readonly WrapPanel tabs = new();
	private readonly KeyedViews<string, Tab, ToggleButton> tabViews;
	private readonly ContentControl body = new();

	/// <summary>
	/// Written by ReadAsync and read by Render, so Render shows the rosters from the latest read;
	/// Shown itself only carries the project ids.
	/// </summary>
	private IReadOnlyList<ProjectRoster> filtered = [];

	public ProjectSidebar(ShellContext shell, ISessionsView sessions, ISessionCommands sessionCommands,
		ProjectSidebarState state, SidebarLayout layout, SessionCommands commands, IFilePicker picker,
		NotificationRouter notifications)
	{
		this.sessions = sessions;
		this.sessionCommands = sessionCommands;
		this.state = state;
		this.layout = layout;
		this.commands = commands;
		this.picker = picker;

		// The tree and the rail share one state and one command set, so a selection made in either
		// view holds when the sidebar switches views.
		tree = new ProjectTree(sessions, sessionCommands, state, commands, notifications);
		rail = new ProjectRail(sessions, sessionCommands, state, commands);
		brand = new ShellBrand(shell) { VerticalAlignment = VerticalAlignment.Center };

		add = ProjectTree.IconButton(new Taldenix.Agent.Common.UI.Icons.Icon { Source = AppIcons.Plus },
			"Add project", () => OpenProjectAsync());
		toggle = ProjectTree.IconButton(new Taldenix.Agent.Common.UI.Icons.Icon { Source = AppIcons.Menu },
			"Collapse projects", () => ToggleAsync());
		toggle.VerticalAlignment = VerticalAlignment.Center;
		actions.Children.Add(add);
		DockPanel.SetDock(actions, Dock.Right);

		CompositionTarget headerTarget = new() { TargetName = "sidebar-header", Content = top };
		headerTarget.Classes.Add("sidebar-top");

		Border header = new() { Child = headerTarget };
		header.Classes.Add("sidebar-head");

		StackPanel settingsLabelRow = new() { Orientation = Orientation.Horizontal, Spacing = 7 };
		settingsLabelRow.Children.Add(new Taldenix.Agent.Common.UI.Icons.Icon { Source = AppIcons.Settings });
		settingsLabelRow.Children.Add(settingsLabel);

		settings = Forms.Button("Settings", "ghost",
			() => shell.Overlays.Show(OverlaySheet.Settings), ButtonSize.Small);
		settings.Content = settingsLabelRow;
		settings.Classes.Add("settings-button");
		settings.HorizontalAlignment = HorizontalAlignment.Stretch;
		ToolTip.SetTip(settings, "Settings");
		AutomationProperties.SetName(settings, "Settings");

		StackPanel footerPanel = new() { Spacing = 2 };
		footerPanel.Children.Add(settings);

		Border footer = new() { Child = new CompositionTarget { TargetName = "sidebar-footer", Content = footerPanel } };
		footer.Classes.Add("sidebar-foot");

		tabs.Classes.Add("project-tabs");
		// Tabs are matched by Key: NewTab builds a button for a new key and ShowTab refreshes a
		// button that already exists.
		tabViews = new KeyedViews<string, Tab, ToggleButton>(shown => shown.Key, NewTab, ShowTab);

		ScrollViewer tabStrip = new()
		{
			Content = tabs,
			HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
			VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
		};
		tabStrip.Classes.Add("project-tabs-strip");
		DockPanel.SetDock(tabStrip, Dock.Top);
		tabbed.Children.Add(tabStrip);

		tabbed.Children.Add(tree);

		DockPanel content = new();
		DockPanel.SetDock(header, Dock.Top);
		DockPanel.SetDock(footer, Dock.Bottom);
		content.Children.Add(header);
		content.Children.Add(footer);
		content.Children.Add(body);
		content.Classes.Add("sidebar");

		Content = content;
	}

	protected override Task InitializeAsync(CancellationToken cancellationToken)
		=> layout.InitializeAsync();

	protected override IEnumerable<UiChangeSubscription> Owners =>
		[new(sessions.NavigationChanges.SubscribeChangesAsync), new(state.SubscribeChangesAsync), new(layout.SubscribeChangesAsync)];

	protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
	{
		SessionsNavigation navigation = sessions.Navigation;
		// Reconcile runs before AgentName and TabKey are read, so both reflect the current
		// navigation.
		state.Reconcile(navigation);
		filtered = navigation.ProjectsForAgent(state.AgentName);
		string selected = state.TabKey;
		// The fixed "projects" tab comes first, then one tab per agent keyed "agent:{name}". An
		// agent named "Projects" is labelled "Projects (agent)" to set it apart from the fixed
		// tab; its key "agent:Projects" cannot collide with "projects".
		List<Tab> tabs =
		[
			new("projects", "Projects", null,
				selected == "projects"),
			.. navigation.AgentNames.Select(agent => new Tab($"agent:{agent}",
				agent == "Projects" ? "Projects (agent)" : agent, agent,
				selected == $"agent:{agent}"))
		];
		// With no agent chosen the label is "All projects"; with agent "X" it is "Projects for X".
		return Task.FromResult(new Shown(layout.Collapsed,
			state.AgentName is null ? "All projects" : $"Projects for {state.AgentName}",
			new ShownList<Tab>(tabs), new ShownList<Guid>(filtered.Select(roster => roster.Project.Id))));
	}

	protected override void Render(Shown? previous, Shown current)
	{
		bool collapsed = current.Collapsed;
		string tip = collapsed ? $"Expand projects — {current.GroupLabel}" : "Collapse projects";
		ToolTip.SetTip(toggle, tip);
		AutomationProperties.SetName(toggle, tip);
		// The header is re-arranged only on the first render or when the collapsed flag changes.
		if (previous is null || previous.Collapsed != collapsed) Arrange(collapsed);

		// While collapsed the tab strip is not updated; it catches up on the next expanded render.
		if (collapsed)
		{
			rail.Projects = filtered;
			return;
		}

		tabViews.Apply(tabs.Children, current.Tabs);
		tree.Projects = filtered;
	}

	private void Arrange(bool collapsed)
	{
		if (collapsed)
		{
			// Removing toggle from actions before it is placed in top matters, because a control
			// can have only one parent. The expanded branch uses the reverse order for the same
			// reason.
			KeyedChildren.Apply<Control>(actions.Children, new Control[] { add });
			toggle.HorizontalAlignment = HorizontalAlignment.Center;
			// Collapsed, the header holds only the centred toggle; add stays in actions, which is
			// taken out of the header.
			KeyedChildren.Apply<Control>(top.Children, new Control[] { toggle });
		}
		else
		{
			// Expanded, actions is docked right (set in the constructor) and brand fills the
			// remaining space.
			KeyedChildren.Apply<Control>(top.Children, new Control[] { actions, brand });
			// Clearing the value restores the default alignment instead of pinning a new one.
			toggle.ClearValue(Layoutable.HorizontalAlignmentProperty);
			KeyedChildren.Apply<Control>(actions.Children, new Control[] { add, toggle });
		}

		settingsLabel.IsVisible = !collapsed;
		settings.HorizontalContentAlignment = collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
		body.Content = collapsed ? rail : tabbed;
	}

	private ToggleButton NewTab(Tab shown)
	{
		ToggleButton tab = new() { Content = new TextBlock { MaxWidth = 180, TextTrimming = TextTrimming.CharacterEllipsis } };
		tab.Classes.Add("project-tab");
		string key = shown.Key;
		// A ToggleButton flips its own check state on click. Re-reading state keeps the tab
		// checked when state still selects it, for example when the active tab is clicked again.
		tab.Click += (_, _) =>
		{
			state.Select(key);
			tab.IsChecked = state.TabKey == key;
		};
		ShowTab(tab, shown);
		return tab;
	}

	private static void ShowTab(ToggleButton tab, Tab shown)
	{
		((TextBlock)tab.Content!).Text = shown.Label;
		tab.IsChecked = shown.Selected;
		// The tooltip is the agent name, which is null for the fixed "projects" tab.
		ToolTip.SetTip(tab, shown.Agent);
	}

	private async Task ToggleAsync()
	{
		await layout.ToggleAsync();
		state.OpenFlyout(null);
	}

	private async Task OpenProjectAsync()
	{
		string? directory = await picker.PickFolderAsync("Add project");
		// A cancelled picker returns null and nothing is added.
		if (directory is null) return;
		ProjectSnapshot project = await sessionCommands.AddProjectAsync(ProjectCreate.ForDirectory(directory));
		// Switches to the all-projects tab so the new project is listed, then calls
		// NewInProjectAsync with the new project's id.
		state.Select("projects");
		await commands.NewInProjectAsync(project.Id);
	}

	/// <summary>
	/// Records compare by value; Tabs and Projects hold the tab list and the filtered project ids.
	/// </summary>
	public sealed record Shown(bool Collapsed, string GroupLabel, ShownList<Tab> Tabs, ShownList<Guid> Projects);

	public sealed record Tab(string Key, string Label, string? Agent, bool Selected);
}
