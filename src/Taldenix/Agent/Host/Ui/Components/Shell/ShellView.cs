/*
 * Builds the main window layout: a grid row holding the sidebar, the conversation column and the
 * plugin dock with dividers between them, stacked above a bottom dock, with overlay regions
 * layered on top. Pane sizes start from saved settings and live in a ShellPanes object that
 * divider drags, key steps and resets adjust; Arrange then copies those sizes into widths, heights
 * and margins, and SettlePane writes them back only when a gesture ends. ReadAsync gathers session
 * selection, sidebar collapse and bottom-dock visibility into a Shown snapshot, which Render
 * applies to the layout. StartupEnvelope wraps a plugin startup surface: it is shown only while
 * its scope resolves, and it sizes a placeholder label until the surface mounts.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Taldenix.Agent.Host.Ui.Components.Settings;
using Taldenix.Agent.Host.Ui.Components.Settings.Drivers;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Common.UI;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Plugins;
using Serilog;
using Avalonia.VisualTree;
using Taldenix.Agent.Plugin;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

public sealed class ShellView : Watching<ShellView.Shown>
{
    /// <summary>
    /// Spacing used for the frame margin, both divider columns and the row between the main row and
    /// the bottom dock; Arrange subtracts one Gap from the available space for each visible
    /// divider.
    /// </summary>
    public const double Gap = 9;

    private readonly ShellContext shell;
    private readonly ShellPanes panes;
    private readonly PaneDivider sidebarDivider;
    private readonly PaneDivider dockDivider;
    private readonly PaneDivider bottomDivider;
    private readonly UiRegion sidebar;
    private readonly UiRegion bottom;
    private readonly Grid frame = new();
    private readonly Grid row = new();
    private readonly PluginDock pluginDock;
    private readonly UiRegion strip;
    private readonly CompositionTarget conversation;

    /// <summary>
    /// Installed as the shared UiRegion failure logger; a Region of "none" marks a failure that no
    /// host region caught, so no scope is logged with it.
    /// </summary>
    private static void LogRegionFailure(UiFailure failure)
    {
        var log = Log.ForContext("SourceContext", "Taldenix.Agent.Host.Diagnostics");
        if (failure.Region == "none")
        {
            log.Error("A shell view failed outside every host region: {ErrorDetails}",
                ExceptionLogText.Shape(failure.Error));
            return;
        }

        log.Error("Host region {Region} failed for scope {Scope}: {ErrorDetails}",
            failure.Region, failure.Scope ?? "none", ExceptionLogText.Shape(failure.Error));
    }

    public ShellView(ShellContext shell)
    {
        // This is a static hook, so every UiRegion reports through it, and each new ShellView
        // assigns it again.
        UiRegion.Log = LogRegionFailure;
        // Bind the context for descendants.
        this.shell = shell;
        SetValue(ShellContext.ContextProperty, shell);
        // These values are whatever ShellPaneSizes holds before its InitializeAsync runs;
        // InitializeAsync requests all three sizes again once they are loaded.
        var saved = shell.Get<ShellPaneSizes>();
        panes = new ShellPanes(saved.SidebarWidth, saved.DockWidth, saved.BottomHeight);
        sidebarDivider = new PaneDivider(this, ShellPaneSide.Sidebar);
        dockDivider = new PaneDivider(this, ShellPaneSide.Dock);
        bottomDivider = new PaneDivider(this, ShellPaneSide.Bottom);
        sidebar = new UiRegion("Sidebar", () => new LeftDock(shell));
        sidebar.Classes.Add("project-pane");
        sidebar.Resources.MergedDictionaries.Add(shell.Get<AppearanceResources>().Sidebar);
        conversation = new CompositionTarget
        {
            TargetName = "conversation",
            Content = new UiRegion("Session pane", () => new CoreDockView(
                shell, "core.conversation")),
        };
        var chat = new Border { Child = conversation, ClipToBounds = true };
        chat.Classes.Add("chat");
        ShellDrops.AttachCenter(conversation, shell);
        pluginDock = new PluginDock(shell, dockDivider);
        var plugins = new UiRegion("Plugin dock", () => pluginDock) { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        strip = plugins;
        bottom = new UiRegion("Bottom dock",
            () => new BottomDock(shell));
        ContextStripSpace.Follow(strip, chat);
        // The columns are sidebar, sidebar divider, conversation (taking the remaining width),
        // dock divider and plugin dock; Arrange sets column 3 to zero width when the dock is
        // hidden.
        row.ColumnDefinitions = new ColumnDefinitions(
            $"Auto,{Gap},*,{Gap},Auto");
        Add(row, sidebar, 0);
        Add(row, sidebarDivider, 1);
        Add(row, chat, 2);
        Add(row, dockDivider, 3);
        Add(row, pluginDock.Dock, 4);
        // The strip lies over the whole row, and Arrange gives it a right margin so it stays clear
        // of the docked pane.
        Add(row, strip, 0);
        // Spans every column.
        Grid.SetColumnSpan(strip, 5);
        row.Classes.Add("app");
        // The main row takes the remaining height, then there is a Gap row for the bottom divider
        // and an auto-sized row for the bottom dock.
        frame.RowDefinitions = new RowDefinitions($"*,{Gap},Auto");
        frame.Margin = new Thickness(Gap);
        Grid.SetRow(row, 0);
        Grid.SetRow(bottomDivider, 1);
        Grid.SetRow(bottom, 2);
        frame.Children.Add(row);
        frame.Children.Add(bottomDivider);
        frame.Children.Add(bottom);
        frame.Classes.Add("app-frame");
        var layer = shell.Get<ModalLayer>();
        // Panel children are drawn in order, so the frame sits at the bottom and each overlay
        // region is drawn above everything before it.
        Content = new Panel
        {
            Children =
            {
                frame,
                new UiRegion("Settings and palette", () => new DialogHost(shell)),
                new UiRegion("Driver offer",
                    () => new DriverOfferPrompt(shell)),
                new UiRegion("Anchored surfaces",
                    () => new AnchoredLayer(shell)),
                new UiRegion("Notifications",
                    () => new ToastPresenter(shell)),
                layer,
                new UiRegion("Core switch progress",
                    () => new CoreSwitchDialog(shell)),
                new UiRegion("Work-stop banner",
                    () => new WorkStopBanner(shell))
            }
        };
        // Arrange reads the frame size and the visibility of the dock and its divider, so a change
        // to any of these must lay the panes out again.
        frame.SizeChanged += (_, _) => Arrange();
        pluginDock.Dock.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.IsVisibleProperty) Arrange();
        };
        dockDivider.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.IsVisibleProperty) Arrange();
        };
        // With tunnelling, Ctrl/Cmd+K reaches the shell before the focused control can consume it.
        AddHandler(InputElement.KeyDownEvent, Shortcut, RoutingStrategies.Tunnel);
        // A bubble handler so the target acts first and
        // can claim the link by setting Handled.
        AddHandler(LinkActivation.ActivatedEvent, (_, args) =>
        {
            if (args.Handled) return;
            args.Handled = true;
            _ = shell.Get<ShellLinks>().OpenAsync(args.Target);
        }, handledEventsToo: false);
        // Started without awaiting, so the constructor does not block on renderer work.
        _ = shell.Get<ShellRendererWork>().StartAsync();
    }

    /// <summary>
    /// The modal layer and the sidebar colours are the application's own, held for the whole run: a detached
    /// shell lets them go, or they would keep the shell and every plugin surface mounted in it.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        ((Panel)Content!).Children.Remove(shell.Get<ModalLayer>());
        sidebar.Resources.MergedDictionaries.Remove(shell.Get<AppearanceResources>().Sidebar);
    }

    /// <summary>
    /// These three change sources match the three inputs that ReadAsync puts into Shown.
    /// </summary>
    protected override IEnumerable<UiChangeSubscription> Owners =>
    [
        new(Sessions.NavigationChanges.SubscribeChangesAsync),
        new(shell.Get<SidebarLayout>().SubscribeChangesAsync),
        new(shell.Get<BottomDockLayout>().SubscribeChangesAsync)
    ];

    private ISessionsView Sessions => shell.Get<ISessionsView>();

    protected override async Task InitializeAsync(
        CancellationToken cancellationToken)
    {
        // Both layouts load before the pane sizes, and the panes are requested only after the
        // saved sizes have loaded.
        await shell.Get<SidebarLayout>().InitializeAsync();
        await shell.Get<BottomDockLayout>().InitializeAsync(cancellationToken);
        var sizes = shell.Get<ShellPaneSizes>();
        await sizes.InitializeAsync(cancellationToken);
        panes.Request(ShellPaneSide.Sidebar, sizes.SidebarWidth);
        panes.Request(ShellPaneSide.Dock, sizes.DockWidth);
        panes.Request(ShellPaneSide.Bottom, sizes.BottomHeight);
    }

    protected override Task<Shown> ReadAsync(
        CancellationToken cancellationToken) =>
        Task.FromResult(new Shown(
            ShellScope.Selected(Sessions),
            shell.Get<SidebarLayout>().Collapsed,
            shell.Get<BottomDockLayout>().Shown));

    protected override void Render(Shown previous, Shown current)
    {
        conversation.Scope = current.Scope;
        bool collapsed = current.SidebarCollapsed;
        // Arrange reads this class and the bottom dock's visibility, so both must be set before
        // the call at the end.
        row.Classes.Set("sidebar-collapsed", collapsed);
        sidebarDivider.IsEnabled = !collapsed;
        bool bottomShown = current.BottomShown;
        bottomDivider.IsVisible = bottomShown;
        bottom.IsVisible = bottomShown;
        frame.Classes.Set("bottom-hidden", !bottomShown);
        Arrange();
    }

    /// <summary>
    /// Turns the pointer position into a size measured from the edge the pane is attached to, using
    /// row and frame bounds in this view's coordinates. For example, with the row's left edge at 9
    /// and X at 309 the sidebar requests 300; with the row's right edge at 1200 and X at 900 the
    /// dock requests 300. Nothing is saved here; SettlePane does that.
    /// </summary>
    internal void DragPane(ShellPaneSide side, Point point)
    {
        var row = BoundsOf(this.row);
        var frame = BoundsOf(this.frame);
        panes.Request(side,
            side switch
            {
                ShellPaneSide.Sidebar => point.X - row.Left,
                ShellPaneSide.Dock => row.Right - point.X,
                _ => frame.Bottom - point.Y
            });
        Arrange();
    }

    /// <summary>
    /// Adds the step to the current size, so 280 with a step of -20 requests 260. The size that
    /// ShellPanes settles on is the one that is saved.
    /// </summary>
    internal void StepPane(ShellPaneSide side, double step)
    {
        panes.Request(side, panes.Size(side) + step);
        Arrange();
        SettlePane(side);
    }

    internal void ResetPane(ShellPaneSide side)
    {
        panes.Reset(side);
        Arrange();
        SettlePane(side);
    }

    // Only where a drag or a key ended. Arranging also runs from a
    // property trigger and the frame's size change, and persisting
    // there would write the settings file on every resize.
    internal void SettlePane(ShellPaneSide side) =>
        shell.Get<ShellPaneSizes>().SaveAsync(
            side, (int)panes.Size(side), CancellationToken.None);

    /// <summary>
    /// TranslatePoint returns null when the two visuals share no common tree, and in that case the
    /// position relative to the visual's parent is used instead.
    /// </summary>
    private Rect BoundsOf(Visual visual) =>
        new(visual.TranslatePoint(new Point(), this) ?? visual.Bounds.Position,
            visual.Bounds.Size);

    /// <summary>
    /// The width offered to the panes leaves room for the sidebar divider and, when docked, the
    /// dock divider. For example, a 1200-wide docked row offers 1182 and an undocked row offers
    /// 1191; the height drops by one Gap only while the bottom dock is shown.
    /// </summary>
    private void Arrange()
    {
        bool docked = dockDivider.IsVisible;
        bool bottomShown = bottom.IsVisible;
        panes.Apply(
            row.Bounds.Width - Gap - (docked ? Gap : 0),
            frame.Bounds.Height - (bottomShown ? Gap : 0),
            row.Classes.Contains("sidebar-collapsed"),
            docked);
        sidebar.Width = panes.Size(ShellPaneSide.Sidebar);
        row.ColumnDefinitions[3].Width = new GridLength(docked ? Gap : 0);
        pluginDock.Dock.Width = panes.Size(ShellPaneSide.Dock);
        bottom.Height = panes.Size(ShellPaneSide.Bottom);
        // Keeps the spanning strip's right edge clear of the dock and its divider column.
        strip.Margin = new Thickness(0, 0,
            docked ? panes.Size(ShellPaneSide.Dock) + Gap : 0, 0);
    }

    private void Shortcut(object? sender, KeyEventArgs e)
    {
        // Because && binds tighter than ||, this returns when the key is not K, or when neither
        // Meta nor Control is held, so Cmd+K and Ctrl+K both toggle the palette.
        if (e.Key != Key.K || !e.KeyModifiers.HasFlag(KeyModifiers.Meta) &&
            !e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            return;
        }

        e.Handled = true;
        shell.Overlays.SetPalette(!shell.Overlays.PaletteOpen);
    }

    private static void Add(Grid grid, Control child, int column)
    {
        Grid.SetColumn(child, column);
        grid.Children.Add(child);
    }

    public sealed record Shown(SurfaceScopeContext Scope, bool SidebarCollapsed, bool BottomShown);
}

// An envelope owns no plugin semantics. Its single scoped read only
// decides presence; while the startup surface has not yet mounted, its
// declared placeholder is what the user sees in the column.
public sealed class StartupEnvelope : Watching<StartupEnvelope.Shown>
{
    private readonly ShellContext shell;
    private readonly PluginStartupSurfaceLayout surface;
    private readonly PluginStartupAttachment attachment;
    private readonly UiTargetSnapshot target;
    private readonly TextBlock label;
    /// <summary>
    /// Together with mounted, this is set only through Present; available comes from Render, and
    /// Draw combines all three.
    /// </summary>
    private Control? content;
    private bool mounted;
    private bool available;
    // The refusal that last explained why the scope had not appeared,
    // so the same reason is logged once rather than on every read.
    private string? diagnostic;

    public StartupEnvelope(
        ShellContext shell,
        PluginStartupIdentity identity,
        PluginStartupSurfaceLayout surface,
        PluginStartupAttachment attachment,
        UiTargetSnapshot target)
    {
        this.shell = shell;
        Identity = identity;
        this.surface = surface;
        this.attachment = attachment;
        this.target = target;
        label = new TextBlock { Text = surface.DisplayName };
        label.Classes.Add("plugin-startup-label");
        Classes.Add("plugin-startup-envelope");
        AutomationProperties.SetName(this, surface.DisplayName);
    }

    public PluginStartupIdentity Identity { get; }

    /// <summary>
    /// Redraws immediately, without waiting for the next read, so a surface change appears at once.
    /// </summary>
    public void Present(Control? surfaceContent, bool surfaceMounted)
    {
        content = surfaceContent;
        mounted = surfaceMounted;
        Draw();
    }

    protected override async Task<Shown> ReadAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            // The resolved value is discarded; success alone means the scope exists and the
            // envelope is shown.
            await shell.Get<PluginSurfaceScopes>()
                .ResolveAsync(Identity.Candidate.PluginId,
                    "StartupLayout", surface.Scope, target.Scope, null,
                    cancellationToken: cancellationToken);
            diagnostic = null;
            return new Shown(true);
        }
        catch (Exception exception) when (
            exception is ArgumentException or KeyNotFoundException or
                ObjectDisposedException)
        {
            // The same message is logged only once per run of failures; a success resets
            // diagnostic to null, so a failure that returns later is logged again.
            if (diagnostic != exception.Message)
            {
                // Severity and detail are content policy, owned
                // here rather than by the gate that throws.
                Log.Warning("Plugin {PluginId} startup attachment {AttachmentId}: {Diagnostic}",
                    Identity.Candidate.PluginId, Identity.AttachmentId,
                    exception.Message);
            }
            diagnostic = exception.Message;
            return new Shown(false);
        }
    }

    protected override void Render(Shown previous, Shown current)
    {
        available = current.Available;
        Draw();
    }

    private void Draw()
    {
        IsVisible = available;
        // Until the surface mounts, the placeholder fixes the size, and a missing placeholder
        // width falls back to automatic (NaN). Once mounted, width and height go back to automatic
        // and the minimum height to zero.
        Width = mounted ? double.NaN : attachment.Placeholder.Width ?? double.NaN;
        MinHeight = mounted ? 0 : attachment.Placeholder.Height;
        Height = mounted ? double.NaN : attachment.Placeholder.Height;
        // Without surface content, the label showing the surface's display name fills the
        // envelope.
        Content = content ?? label;
    }

    public sealed record Shown(bool Available);
}
