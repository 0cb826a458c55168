/*
 * Hosts the shells of one project as tabs, each with its own terminal screen, above a message line
 * and a New shell button. On first attach it fetches the runtime for its plugin context,
 * subscribes to its Changed event and builds views for the shells already running. Later change
 * events for the same project queue a Refresh that keeps the view list in step with
 * runtime.ShellsFor. NewShell adds a placeholder view marked pending, and StartPendingAsync then
 * starts the shell, connects the screen as its output sink and clears pending. Render draws tabs,
 * screen visibility and the message from views, active, pending, unavailable and error.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Terminal;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Terminal;

public sealed partial class TerminalPanel : AgentPanel, IAsyncDisposable
{
    /// <summary>
    /// Views are kept in creation order, and active falls back to the last item, so the newest
    /// shell is shown once the current one goes away.
    /// </summary>
    private readonly List<ShellView> views = [];
    private readonly StackPanel tabs = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 2 };
    private readonly Panel screens = new() { ClipToBounds = true };
    private readonly TextBlock message = new() { Margin = new(10, 8), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly Button newShell = new() { Content = "New shell" };
    /// <summary>
    /// Built with tab.View as the key, a factory that makes a Tab, and an update that calls Show,
    /// so Apply can match tabs to their views.
    /// </summary>
    private readonly KeyedViews<ShellView, ShellTab, Tab> tabViews;
    private readonly UiRefresh changed;
    private TerminalSessions? runtime;
    private Guid? projectId;
    private string? unavailable, error;
    /// <summary>
    /// pending is the placeholder view whose shell is still starting; while it is set, New shell is
    /// disabled and Refresh adds no views.
    /// </summary>
    private ShellView? active, pending;
    private bool started, disposed;

    public TerminalPanel()
    {
        this.tabViews = new(tab => tab.View, tab => new Tab(this, tab), (view, tab) => view.Show(tab));
        // Runs Refresh at Background priority and does nothing once the panel is disposed, since a
        // queued request may still fire after DisposeAsync.
        this.changed = new(() => { if (!this.disposed) { this.Refresh(); } }, DispatcherPriority.Background);
        AutomationProperties.SetName(this, "Terminal");
        AutomationProperties.SetName(this.tabs, "Shells");
        this.message.Classes.Add("muted");
        this.newShell.Classes.Add("ghost");
        this.newShell.Classes.Add("xs");
        this.newShell.Click += (_, _) => this.NewShell();

        var dock = new DockPanel();
        DockPanel.SetDock(this.newShell, Avalonia.Controls.Dock.Right);
        dock.Children.Add(this.newShell);
        dock.Children.Add(new ScrollViewer
        {
            Content = this.tabs, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        });
        var header = new Border
        {
            Child = dock, Padding = new(6, 2), BorderThickness = new(0, 0, 0, 1),
        };
        header[!Border.BorderBrushProperty] = header.GetResourceObservable("line.brush").ToBinding();
        DockPanel.SetDock(header, Avalonia.Controls.Dock.Top);
        DockPanel.SetDock(this.message, Avalonia.Controls.Dock.Top);
        var layout = new DockPanel();
        layout.Children.Add(header);
        layout.Children.Add(this.message);
        layout.Children.Add(new Border { Child = this.screens, Padding = new(8, 4, 0, 0) });
        this.Content = layout;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // The panel may be attached again after moving in the visual tree; started limits the
        // lookup and the subscription to the first attach.
        if (this.started) { return; }
        this.started = true;
        // Throws InvalidOperationException if the plugin has not loaded or has stopped, because
        // the sessions table then has no entry for this context.
        this.runtime = TerminalPlugin.For(this.PluginContext);
        this.unavailable = this.runtime.UnavailableReason;
        this.projectId = this.SurfaceContext.Scope.ProjectId;
        this.runtime.Changed += this.OnChanged;
        this.Refresh();
        _ = this.Controller.SetTitleAsync("Terminal", this.SurfaceContext.Lifetime);
    }

    /// <summary>
    /// Examples: no shell yet gives "Starting…"; a running shell named bash gives "bash"; exit code
    /// 0 gives "bash (exited 0)"; an exit with no code gives "bash (exited)".
    /// </summary>
    private static string Label(ShellView view) => view.Shell is not { } shell ? "Starting…" : shell.Exit is not { } exit ? shell.Name : exit.ExitCode is { } code ? $"{shell.Name} (exited {code})" : shell.Name + " (exited)";
    /// <summary>
    /// Ignores changes for other projects, and every change while projectId is null, because a Guid
    /// never equals a null Guid?.
    /// </summary>
    private void OnChanged(Guid changed) { if (changed == this.projectId && !this.disposed) { this.changed.Request(); } }

    private void Refresh()
    {
        // With no project or with an unavailable reason, the view list is left as it is and only
        // Render runs.
        if (this.projectId is { } projectId && this.unavailable is null)
        {
            var shells = this.runtime!.ShellsFor(projectId);
            // Drops views whose shell the runtime no longer lists, while placeholder views with a
            // null Shell stay. ToArray copies the matches so the list can be changed inside the
            // loop.
            foreach (var view in this.views.Where(view => view.Shell is not null && !shells.Contains(view.Shell)).ToArray())
            {
                this.views.Remove(view);
                this.Release(view);
            }
            // While a start is pending, the runtime may already list the shell that the pending
            // view is about to receive, so adding views here could show it twice.
            // StartPendingAsync refreshes again once pending is cleared.
            if (this.pending is null) { foreach (var shell in shells) { if (!this.views.Any(view => view.Shell == shell)) { var view = this.Add(shell); _ = this.AttachAsync(view); } } }
            // Keeps the current tab if it still exists; otherwise it selects the newest view, or
            // null when none is left.
            if (this.active is null || !this.views.Contains(this.active)) { this.active = this.views.LastOrDefault(); }
        }
        this.Render();
    }

    /// <summary>Shows the tabs, the active screen and the message for the current state.</summary>
    private void Render()
    {
        // CloseName is null for a placeholder view, which hides its close button. For a started
        // shell it repeats the label for the button's automation name.
        this.tabViews.Apply(this.tabs.Children, [.. this.views.Select(view => new ShellTab(view, Label(view), view.Shell is null ? null : Label(view), view == this.active))]);
        foreach (var view in this.views) { view.Screen.IsVisible = view == this.active; }
        // unavailable takes precedence over error, and the empty hint shows only when neither is
        // set.
        var text = this.unavailable ?? this.error ?? (this.views.Count == 0 ? "No shell is running." : null);
        this.message.Text = text;
        this.message.IsVisible = text is not null;
        this.newShell.IsEnabled = this.unavailable is null && this.pending is null && this.projectId is not null;
    }

    private ShellView Add(TerminalShell? shell)
    {
        var view = new ShellView(new TerminalView(), shell);
        // Input and resizes from a placeholder screen go nowhere, because Shell is still null; the
        // returned tasks are not awaited.
        view.Screen.InputReceived += (_, bytes) => _ = view.Shell?.WriteInputAsync(bytes, this.SurfaceContext.Lifetime);
        view.Screen.ScreenSizeChanged += (_, size) => _ = view.Shell?.ResizeAsync(size.Columns, size.Rows, this.SurfaceContext.Lifetime);
        this.views.Add(view);
        this.screens.Children.Add(view.Screen);
        return view;
    }

    private void Select(ShellView view) { this.active = view; this.Render(); view.Screen.FocusScreen(); }
    private void NewShell()
    {
        if (this.pending is not null || this.projectId is not { } projectId) { return; }
        this.error = null;
        var view = this.Add(null);
        this.pending = view;
        this.active = view;
        // Rendering first shows the "Starting…" tab and disables New shell before the start
        // begins.
        this.Render();
        // Background priority lets queued layout run first, so the new screen may already have a
        // measured size when StartPendingAsync reads it.
        Dispatcher.UIThread.Post(() => _ = this.StartPendingAsync(view), DispatcherPriority.Background);
    }

    private async Task StartPendingAsync(ShellView view)
    {
        var size = view.Screen.Size;
        // An unmeasured screen reports zero columns or rows, and the shell then starts at 80 by
        // 24. Later size changes reach it through the ScreenSizeChanged handler set up in Add.
        var terminalSize = size.Columns > 0 && size.Rows > 0 ? new Taldenix.Agent.Sdk.TerminalSize(size.Columns, size.Rows) : new(80, 24);
        // Whatever the outcome, the finally clears pending and refreshes, which also adds views
        // for any shells skipped while this start was pending.
        try
        {
            view.Shell = await this.runtime!.StartAsync(this.projectId!.Value, terminalSize, this.SurfaceContext.Lifetime);
            await this.AttachAsync(view);
            view.Screen.FocusScreen();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // On failure the placeholder is removed and its screen disposed. The error stays in
            // the message line until the next NewShell clears it.
            this.error = "The shell could not start: " + exception.Message;
            this.runtime!.Report(this.error, exception);
            this.views.Remove(view);
            this.Release(view);
            this.active = this.views.LastOrDefault();
        }
        finally { this.pending = null; this.Refresh(); }
    }

    private async Task AttachAsync(ShellView view)
    {
        // Returns early for placeholders and for views already connected, so both Refresh and
        // StartPendingAsync can call it.
        if (view.Shell is not { } shell || view.Attachment is not null) { return; }
        var screen = view.Screen;
        // Writes each output chunk straight to this view's screen.
        var sink = new TerminalOutputSink(chunk =>
        {
            screen.Write(chunk.Data);
            return ValueTask.CompletedTask;
        });
        try
        {
            var attachment = await shell.AttachAsync(sink, this.SurfaceContext.Lifetime);
            // The panel may have been disposed, or the view released, while attaching. The new
            // attachment is then disposed at once rather than stored on a view that nothing will
            // release again.
            if (this.disposed || !this.views.Contains(view)) { await attachment.DisposeAsync(); return; }
            view.Attachment = attachment;
            var size = screen.Size;
            // Sends the screen's measured size now that output is connected; an unmeasured screen
            // is left to the ScreenSizeChanged handler.
            if (size.Columns > 0 && size.Rows > 0) { await shell.ResizeAsync(size.Columns, size.Rows, this.SurfaceContext.Lifetime); }
        }
        catch (OperationCanceledException) { }
    }

    private void Release(ShellView view)
    {
        // Waits synchronously for the attachment to be disposed before the screen it writes to is
        // removed and disposed.
        view.Attachment?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        this.screens.Children.Remove(view.Screen);
        view.Screen.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        // A second call does nothing.
        if (this.disposed) { return ValueTask.CompletedTask; }
        this.disposed = true;
        // runtime is set only when started becomes true, so a panel that was never attached has
        // nothing to unsubscribe.
        if (this.started) { this.runtime!.Changed -= this.OnChanged; }
        foreach (var view in this.views) { this.Release(view); }
        this.views.Clear();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// CloseName is null while the shell is still starting, and then no close button is shown.
    /// </summary>
    private sealed record ShellTab(ShellView View, string Label, string? CloseName, bool Selected);

    private sealed class ShellView(TerminalView screen, TerminalShell? shell)
    {
        public TerminalView Screen { get; } = screen;
        public TerminalShell? Shell { get; set; } = shell;
        public TerminalAttachment? Attachment { get; set; }
    }

    private sealed class Tab : Border
    {
        private readonly Button select, close;
        public Tab(TerminalPanel panel, ShellTab tab)
        {
            this.CornerRadius = new(4);
            this.select = new() { Padding = new(8, 3) };
            this.select.Classes.Add("ghost");
            this.select.Classes.Add("xs");
            this.select.Click += (_, _) => panel.Select(tab.View);
            this.close = new() { Content = "✕", Padding = new(4, 3) };
            this.close.Classes.Add("ghost");
            this.close.Classes.Add("xs");
            ToolTip.SetTip(this.close, "Close");
            // The tab is not removed here; Refresh drops the view only once ShellsFor no longer
            // lists its shell.
            this.close.Click += (_, _) => { if (tab.View.Shell is { } shell) { panel.runtime!.CloseAsync(shell); } };
            var content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            content.Children.Add(this.select);
            content.Children.Add(this.close);
            this.Child = content;
            this.Show(tab);
        }
        public void Show(ShellTab tab)
        {
            this.select.Content = tab.Label;
            // Unselected tabs get the muted class, while the selected one gets the raised.brush
            // resource as its background.
            this.select.Classes.Set("muted", !tab.Selected);
            this.close.IsVisible = tab.CloseName is not null;
            AutomationProperties.SetName(this.close, tab.CloseName is null ? null : "Close " + tab.CloseName);
            if (tab.Selected) { this[!BackgroundProperty] = this.GetResourceObservable("raised.brush").ToBinding(); }
            else { this.ClearValue(BackgroundProperty); }
        }
    }
}
