/*
 * Builds the shell's two plugin docks: a right-hand icon strip with a Prompts button and
 * per-plugin toggle buttons over a DockPanelsView, and a bottom dock wrapping another
 * DockPanelsView. Both follow the Watching pattern: Owners supplies change subscriptions,
 * ReadAsync gathers state from a PluginDockHost and shell services into a Shown record, and Render
 * applies it to controls. The right strip stores the waiting count and the view's mounted flag in
 * fields, so Draw can run from Render or from the mount callback. The bottom dock does its real
 * work in ReadAsync, choosing a panel to show when its layout turns shown.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Layout;
using Avalonia.Media.Transformation;
using Taldenix.Agent.Common.UI;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using ShellContext = Taldenix.Agent.Host.Ui.Shell.ShellContext;
using PluginDockHost = Taldenix.Agent.Host.Core.Plugins.PluginDockHost;
using PluginPanelSnapshot = Taldenix.Agent.Host.Core.Plugins.PluginPanelSnapshot;
using PluginPanelCatalogEntry = Taldenix.Agent.Host.Core.Plugins.PluginPanelCatalogEntry;
using PluginPanelIconEntry = Taldenix.Agent.Host.Core.Plugins.PluginPanelIconEntry;
using Taldenix.Persist;
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

/// <summary>The right icon strip.</summary>
public sealed class PluginDock : Watching<PluginDock.Shown>
{
    private readonly ShellContext shell;
    private readonly PluginDockHost host;
    private readonly StackPanel strip = new() { Spacing = 4 };
    private readonly StackPanel icons = new() { Classes = { "plugin-context-icons" } };
    private readonly KeyedViews<ContributionKey, PluginPanelIconEntry, ToggleButton> iconViews;
    private readonly ToggleButton promptsButton;
    private readonly TextBlock waitingCount = new();
    /// <summary>
    /// Waiting-prompt count from the last Render, kept so Draw can redraw the badge when
    /// MountedChanged fires between reads.
    /// </summary>
    private int waiting;
    /// <summary>
    /// Set by the dock view's MountedChanged callback; Draw treats the strip as open when this or
    /// the Prompts panel is shown.
    /// </summary>
    private bool mounted;

    public PluginDock(ShellContext shell, Control divider)
    {
        this.shell = shell;
        // The same "right-panel" key is passed to the DockPanelsView below, so the buttons and the
        // panel view work through one host.
        this.host = shell.Get<PluginDockHost>("right-panel");
        // Buttons are keyed by each entry's Target; CreateIcon builds a button for an entry and
        // ShowIcon refreshes one from a newer entry.
        iconViews = new(entry => entry.Target, CreateIcon, (button, entry) => ShowIcon(button, entry));
        Grid indicator = new() { Children = { new Icon { Source = AppIcons.Prompt }, waitingCount } };
        waitingCount.Classes.Add("prompts-count");
        promptsButton = new() { Content = indicator, Classes = { "plugin-panel-icon", "prompts-icon" } };
        ToolTip.SetTip(promptsButton, "Prompts");
        AutomationProperties.SetName(promptsButton, "Prompts");
        // After toggling, IsChecked is reset from Prompts.Shown, so the button follows the panel
        // state rather than its own click flip.
        promptsButton.Click += (_, _) =>
        {
            Prompts.Toggle();
            promptsButton.IsChecked = Prompts.Shown;
        };
        strip.Children.Add(promptsButton);
        strip.Children.Add(new CompositionTarget { TargetName = "context-strip", Content = icons });
        strip.Classes.Add("plugin-context-strip");
        AutomationProperties.SetName(strip, "Plugin context");
        // The leading slot holds the Prompts panel ahead of the plugin tabs. Selecting it shows
        // Prompts, and selecting a plugin tab deselects Prompts.
        Dock = new DockPanelsView(
            shell,
            host,
            "right-panel",
            "plugin-right-panel",
            "Plugin panel",
            "Shown plugin panels",
            false,
            true,
            PanelTabsOverflow.Scroll)
        {
            PanelLook = true,
            LeadingTitle = "Prompts",
            LeadingSelected = () => Prompts.Show(),
            LeadingBody = new TextSelectionScope
            {
                Child = new PromptsPanel(shell),
            },
            LeadingShown = () => Prompts.Shown,
            LeadingActive = () => Prompts.Active,
            PanelSelected = () => Prompts.Deselect(),
            MountedChanged = value =>
            {
                // Redraws right away so the dock-open class follows mount changes without waiting
                // for a new read.
                mounted = value;
                Draw();
            },
        };
        AppearanceSection.SetName(Dock, "tools");
        Divider = divider;
        Content = strip;
    }

    internal DockPanelsView Dock { get; }
    internal Control Divider { get; }
    private PromptsPanelState Prompts => shell.Get<PromptsPanelState>();
    private RightDockLayout Layout => shell.Get<RightDockLayout>();

    protected override Task InitializeAsync(CancellationToken cancellationToken)
        => Layout.InitializeAsync(cancellationToken);

    protected override IEnumerable<UiChangeSubscription> Owners =>
        [new(host.SubscribeChangesAsync), new(shell.Get<Taldenix.Agent.Host.Core.Prompts.PendingPrompts>().SubscribeChangesAsync), new(Prompts.SubscribeChangesAsync)];

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        // Both reads resume on the captured context, because Prompts is touched and the record is
        // built after the awaits.
        ImmutableArray<PluginPanelIconEntry> entries = await host.GetIconsAsync(cancellationToken).ConfigureAwait(true);
        ImmutableArray<Taldenix.Agent.Plugin.QueuedPrompt> waiting = await shell.Get<Taldenix.Agent.Host.Core.Prompts.PendingPrompts>()
            .ListAsync(cancellationToken).ConfigureAwait(true);
        // Passes the fresh queue length to the Prompts state on every read.
        Prompts.Observe(waiting.Length);
        return new Shown(new(entries), waiting.Length, Prompts.Shown, Prompts.Active);
    }

    protected override void Render(Shown? previous, Shown current)
    {
        waiting = current.Waiting;
        iconViews.Apply(icons.Children, current.Icons);
        Draw();
    }

    private void Draw()
    {
        // Example: mounted false with Prompts.Shown true still sets dock-open; both false clears
        // it.
        bool open = mounted || Prompts.Shown;
        strip.Classes.Set("dock-open", open);
        // The divider is shown only while the dock view has content.
        Divider.IsVisible = Dock.HasContent;
        promptsButton.IsChecked = Prompts.Shown;
        // Example: 3 waiting shows "3". With 0 the text is empty and the badge is hidden, although
        // the help text still reads "0 waiting".
        waitingCount.Text = waiting > 0 ? waiting.ToString(CultureInfo.InvariantCulture) : string.Empty;
        waitingCount.IsVisible = waiting > 0;
        AutomationProperties.SetHelpText(waitingCount, $"{waiting} waiting");
        // Refreshes the leading Prompts slot through its LeadingShown and LeadingActive callbacks.
        Dock.RenderLeading();
    }

    private ToggleButton CreateIcon(PluginPanelIconEntry entry)
    {
        ToggleButton button = new() { Content = new Icon(), Classes = { "plugin-panel-icon" } };
        ContributionKey target = entry.Target;
        button.Click += (_, _) =>
        {
            // Deselects Prompts before starting the toggle, mirroring PanelSelected. The toggle
            // task is not awaited, so the click handler returns at once.
            Prompts.Deselect();
            _ = ToggleAsync(target);
        };
        ShowIcon(button, entry);
        return button;
    }

    private async Task ToggleAsync(ContributionKey target)
    {
        // When the host reports Opened with no InstanceId, the target is reported to the layout as
        // closed.
        var result = await host.ToggleAsync(target);
        if (result is { Status: Taldenix.Agent.Plugin.PanelOpenStatus.Opened } &&
            result.InstanceId is null)
            Layout.Closed(target);
    }

    /// <summary>
    /// Used both for new buttons and for updates. The cast relies on CreateIcon having set an Icon
    /// as the button's Content.
    /// </summary>
    private static void ShowIcon(ToggleButton button, PluginPanelIconEntry entry)
    {
        ((Icon)button.Content!).Source = PluginPanelIcons.Resolve(entry.Icon);
        button.IsChecked = entry.IsShown;
        ToolTip.SetTip(button, entry.DisplayName);
        AutomationProperties.SetName(button, entry.DisplayName);
    }

    public sealed record Shown(ShownList<PluginPanelIconEntry> Icons, int Waiting, bool PromptsShown, bool PromptsActive);
}

/// <summary>The bottom dock.</summary>
public sealed class BottomDock : Watching<BottomDock.Shown>
{
    private readonly ShellContext shell;
    private readonly PluginDockHost host;
    /// <summary>
    /// Layout.Shown value seen on the previous read, used to detect a switch from hidden to shown.
    /// </summary>
    private bool shown;

    public BottomDock(ShellContext shell)
    {
        this.shell = shell;
        host = shell.Get<PluginDockHost>("bottom-panel");
        Classes.Add("bottom-dock");
        Content = new DockPanelsView(
            shell,
            host,
            "bottom-panel",
            "bottom-dock-panels",
            "Bottom panel",
            "Bottom panels",
            true,
            true,
            PanelTabsOverflow.Trim);
    }

    private BottomDockLayout Layout => shell.Get<BottomDockLayout>();

    protected override IEnumerable<UiChangeSubscription> Owners
    {
        get { yield return new UiChangeSubscription(Layout.SubscribeChangesAsync); }
    }

    protected override Task InitializeAsync(CancellationToken cancellationToken)
        => Layout.InitializeAsync(cancellationToken);

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        // Only a false-to-true switch counts as a change. For example, true after true returns at
        // once without touching the host.
        bool changed = Layout.Shown && !shown;
        shown = Layout.Shown;
        if (!changed)
            return new Shown(shown);
        var snapshots = await host.GetSnapshotAsync(cancellationToken).ConfigureAwait(true);
        // If a panel is already active, it is kept and nothing new is shown.
        if (snapshots.Any(panel => panel.IsActive))
            return new Shown(shown);
        ImmutableArray<PluginPanelCatalogEntry> catalog = await host.GetCatalogAsync(cancellationToken).ConfigureAwait(true);
        ContributionKey? saved = Layout.Selected;
        // The saved selection is used if it is still in the catalog, otherwise the first entry. An
        // empty catalog gives null, and nothing is shown.
        ContributionKey? target = saved is not null && catalog.Any(entry => entry.Target == saved)
            ? saved
            : catalog.FirstOrDefault()?.Target;
        if (target is not null)
            await host.ShowAsync(target, cancellationToken).ConfigureAwait(true);
        return new Shown(shown);
    }

    /// <summary>
    /// Left empty because ReadAsync has already shown any panel, and the record only carries the
    /// layout flag.
    /// </summary>
    protected override void Render(Shown? previous, Shown current)
    {
    }

    public sealed record Shown(bool LayoutShown);
}
