/*
 * Hosts the active file in the viewer panel: a tab strip of viewer modes, a header with find and
 * options buttons, a status line, the mounted viewer, and an overlay for the file tree or
 * go-to-line. State changes and Markdown-view availability changes both go through a
 * background-priority UiRefresh into RefreshNow, which syncs the location input and then
 * re-renders. Render keeps the mounted view when only the document instance changed and the addon
 * accepts an update; otherwise it mounts a fresh view. DisposeAsync cancels any open page dialog,
 * unhooks the state event, and releases the overlay and the Markdown subscription.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.FileViewer.Contracts;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Plugins.FileViewer;

/// <summary>
/// Owns its viewer views and overlay contents, and must be disposed asynchronously to end the
/// subscription and any pending dialog.
/// </summary>
internal sealed class FileDocument : UserControl, IAsyncDisposable
{
    private readonly FileViewerState state;
    private readonly BrowserModel browser;
    private readonly IReadOnlyList<IFileViewerAddon> viewers;
    private readonly PluginContext plugin;
    private readonly PanelTabs<string> modes;
    private readonly TextBlock title = new() { Classes = { "panel-title" } };
    private readonly Button find, options;
    private readonly Border findRow = new() { Classes = { "panel-bar" }, IsVisible = false };
    private readonly TextBlock status = PanelParts.Status(string.Empty);
    private readonly ContentControl content = new();
    private readonly Panel layers = new();
    private readonly Border tools = new() { IsVisible = false };
    private readonly TextBox findQuery = new() { PlaceholderText = "Find in current view", Classes = { "panel-search" } };
    private readonly TextBlock findCount = PanelParts.Detail();
    private readonly TextBox line = new() { Margin = new Thickness(10, 6), Classes = { "panel-search" } };
    private readonly UiRefresh refresh;
    private Taldenix.Agent.Sdk.IPluginRegistration? markdownChanges;
    /// <summary>
    /// Set by the Markdown subscription callback and cleared by RefreshNow, which then drops a
    /// mounted Markdown preview so Render rebuilds it under the new availability.
    /// </summary>
    private volatile bool markdownChanged;
    /// <summary>
    /// Starts at -1 so the first non-loading snapshot with a different revision is applied;
    /// SyncLocation compares against it so the line box and overlay reset once per revision, not on
    /// every refresh.
    /// </summary>
    private long shownRevision = -1;
    /// <summary>
    /// Document and effective viewer id whose view currently sits in content; null forces the next
    /// Render to mount a fresh view.
    /// </summary>
    private (LoadedDocument Document, string ViewerId)? mounted;
    private readonly CancellationTokenSource closing = new();
    private bool disposed;
    /// <summary>
    /// Last match count shown; RunFind falls back to it when a step returns null, and ClearFind
    /// uses it to skip clearing a view that had no matches.
    /// </summary>
    private int lastCount;
    public FileDocument(FileViewerState state, BrowserModel browser,
        IReadOnlyList<IFileViewerAddon> viewers, PluginContext plugin)
    {
        this.state = state;
        this.browser = browser;
        this.viewers = viewers;
        this.plugin = plugin;
        AutomationProperties.SetName(this, "Active document");
        // Tab selection only starts SelectViewerAsync; the new mode reaches this control later
        // through state.Changed.
        modes = new("File view modes", id => _ = this.state.SelectViewerAsync(id));
        modes.Classes.Add("second");
        find = PanelParts.IconButton(AppIcons.Search, "Find in current view", ToggleFind, 14);
        options = PanelParts.IconButton(AppIcons.MoreVertical, "File view options", () => OptionsMenu().ShowAt(options), 14);
        BuildFind();
        AutomationProperties.SetName(line, "Line");
        StackPanel commands = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        commands.Children.Add(find); commands.Children.Add(options);
        DockPanel.SetDock(commands, Dock.Right);
        DockPanel header = new();
        header.Children.Add(commands); header.Children.Add(title);
        Border fileBar = PanelParts.Bar(header);
        DockPanel body = new();
        foreach (Control item in new Control[] { fileBar, findRow, status })
        {
            DockPanel.SetDock(item, Dock.Top);
            body.Children.Add(item);
        }
        body.Children.Add(content);
        // The overlay takes its background from the panel.brush resource and is added after body
        // in the layers panel, so when visible it covers the body.
        tools.Bind(Border.BackgroundProperty, tools.GetResourceObservable("panel.brush"));
        layers.Children.Add(body); layers.Children.Add(tools);
        DockPanel.SetDock(modes, Dock.Top);
        DockPanel root = new();
        root.Children.Add(modes); root.Children.Add(layers);
        Content = root;
        refresh = new UiRefresh(RefreshNow, DispatcherPriority.Background);
        // Hooks Changed before the first SyncLocation and Render; the subscription task is not
        // awaited and reports nothing back.
        this.state.Changed += refresh.Request; SyncLocation(); Render(); _ = SubscribeAsync();
    }
    private async Task SubscribeAsync()
    {
        try
        {
            // The callback only raises a flag and requests a refresh, so all UI work happens on
            // the refresh path.
            markdownChanges = await plugin.Ui.SubscribeMarkdownViewChangesAsync(_ =>
            {
                markdownChanged = true;
                refresh.Request();
                return ValueTask.CompletedTask;
            });
        }
        catch (ObjectDisposedException) { }
    }
    /// <summary>
    /// Falls back to source for a Markdown file whose chosen viewer is preview while the Markdown
    /// view is unavailable; e.g. ViewerId "preview" on a .md path with no Markdown view yields
    /// "source".
    /// </summary>
    private string EffectiveViewerId(LoadedDocument document)
        => document.ViewerId == "preview"
            && PreviewKinds.Of(document.Context.File.Path) == PreviewKind.Markdown
            && !plugin.Ui.IsMarkdownViewAvailable()
                ? "source" : document.ViewerId;
    /// <summary>
    /// Markdown files offer every viewer, with preview only while the Markdown view is available;
    /// PDFs offer only preview; other files offer everything except preview.
    /// </summary>
    private IEnumerable<IFileViewerAddon> EligibleViewers(LoadedDocument document)
    {
        PreviewKind? preview = PreviewKinds.Of(document.Context.File.Path);
        return preview switch
        {
            PreviewKind.Markdown => viewers.Where(viewer => viewer.Descriptor.Id != "preview" || plugin.Ui.IsMarkdownViewAvailable()),
            PreviewKind.Pdf => viewers.Where(viewer => viewer.Descriptor.Id == "preview"),
            _ => viewers.Where(viewer => viewer.Descriptor.Id != "preview")
        };
    }
    private void RefreshNow()
    {
        // A refresh posted before the generation began retiring (the markdown view retiring first)
        // can run after it; the host then refuses every call, so it renders nothing.
        if (disposed || plugin.Lifetime.IsCancellationRequested) return;
        if (markdownChanged)
        {
            markdownChanged = false;
            // Only a mounted Markdown preview is dropped; any other view is unaffected by Markdown
            // availability.
            if (mounted is { } current && current.ViewerId == "preview"
                && PreviewKinds.Of(current.Document.Context.File.Path) == PreviewKind.Markdown)
                mounted = null;
        }
        SyncLocation(); Render();
    }
    private void SyncLocation()
    {
        ViewerSnapshot snapshot = state.Current;
        // Waits while loading, and ignores repeat refreshes of a revision it has already applied.
        if (snapshot.Loading || snapshot.Revision == shownRevision) return;
        shownRevision = snapshot.Revision;
        // A new revision without an error closes the tree or line overlay; with an error the
        // overlay is left as it is.
        if (snapshot.Error is null) ShowLayer(ToolLayer.None);
        // Resets the line box to the document's target line, or 1 when there is none, using
        // invariant digits.
        line.Text = (snapshot.Document?.Context.TargetLine ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    private void Render()
    {
        ViewerSnapshot snapshot = state.Current;
        LoadedDocument? document = snapshot.Document;
        title.Text = document is null ? "Files" : Path.GetFileName(document.Context.File.Path);
        ToolTip.SetTip(title, document is null ? null : $"{document.Context.File.DisplayPath}\n{document.Context.File.Workspace}");
        // With no document the tab strip is emptied; otherwise the tab matching the effective
        // viewer is marked selected.
        modes.Show(document is null ? [] : EligibleViewers(document).Select(viewer =>
            new PanelTab<string>(viewer.Descriptor.Id, viewer.Descriptor.DisplayName,
                viewer.Descriptor.Id == EffectiveViewerId(document))).ToList());
        // Loading text takes priority over the error; the status line hides when both are null,
        // and takes the error style only for an error outside loading.
        status.Text = snapshot.Loading ? "Loading file…" : snapshot.Error;
        status.IsVisible = status.Text is not null;
        status.Classes.Set("error", !snapshot.Loading && snapshot.Error is not null);
        if (document is null)
        {
            mounted = null;
            content.Content = snapshot.Loading ? null : PanelParts.Note("Open the file tree to inspect a file.");
        }
        else
        {
            string viewerId = EffectiveViewerId(document);
            // Single requires exactly one addon with the effective id.
            IFileViewerAddon addon = viewers.Single(item => item.Descriptor.Id == viewerId);
            // Reuse needs the same viewer and the same file; if the document instance is also the
            // same there is nothing to do.
            if (mounted is { } current && current.ViewerId == viewerId && current.Document.Context.File == document.Context.File)
            {
                if (!ReferenceEquals(current.Document, document))
                {
                    // A new instance of the same file is first offered to the existing view; on
                    // success the find query is re-applied, otherwise the view is rebuilt.
                    if (content.Content is Control view && Updated(addon, view, document.Context))
                    {
                        mounted = (document, viewerId);
                        FindAgain();
                    }
                    else Mount(document, viewerId, addon);
                }
            }
            else Mount(document, viewerId, addon);
        }
        // The find button appears only when the current view supports finding, which excludes
        // notes and error messages.
        find.IsVisible = content.Content is IFileFind;
    }
    /// <summary>
    /// The listed exception types count as a refused update so Render remounts; any other exception
    /// propagates.
    /// </summary>
    private static bool Updated(IFileViewerAddon addon, Control view, ViewerContext context)
    {
        try { return addon.Update(view, context); }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or IOException) { return false; }
    }
    private void Mount(LoadedDocument document, string viewer, IFileViewerAddon addon)
    {
        // mounted is recorded before CreateView, so a failed view keeps its error note until the
        // document or viewer changes; CloseFind runs while the old view is still in content,
        // clearing its highlights first.
        mounted = (document, viewer); CloseFind();
        try { content.Content = addon.CreateView(document.Context); }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or IOException)
        {
            TextBlock note = PanelParts.Note($"Select another viewer or refresh. This viewer could not render the file ({exception.GetType().Name}): {exception.Message}");
            note.Classes.Add("error");
            content.Content = note;
        }
    }
    /// <summary>
    /// Built fresh on each open from the current snapshot, so enabled states and optional items
    /// match that moment.
    /// </summary>
    private MenuFlyout OptionsMenu()
    {
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        ViewerSnapshot snapshot = state.Current;
        flyout.Items.Add(Item("Show file tree", true, () => ShowLayer(ToolLayer.Tree)));
        flyout.Items.Add(Item("Refresh", snapshot.Document is not null && !snapshot.Loading,
            () => _ = state.RefreshAsync()));
        // Go to line is offered only in the source viewer; Go to page only when an open PDF
        // document is present.
        if (snapshot.Document is { } document && EffectiveViewerId(document) == "source")
            flyout.Items.Add(Item("Go to line…", !snapshot.Loading, () => ShowLayer(ToolLayer.Line)));
        if (snapshot.Document?.Pdf is { Document: { } pdf })
            flyout.Items.Add(Item("Go to page…", !snapshot.Loading, () => _ = GoToPageAsync(pdf)));
        return flyout;
    }
    private static MenuItem Item(string header, bool enabled, Action click)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Click += (_, _) => click(); return item;
    }
    private enum ToolLayer { None, Tree, Line }
    /// <summary>
    /// Disposes the previous overlay's disposable children before hiding or replacing it, so each
    /// layer change releases the old contents.
    /// </summary>
    private void ShowLayer(ToolLayer layer)
    {
        if (layer == ToolLayer.None)
        {
            (tools.Child as IDisposable)?.Dispose(); tools.Child = null; tools.IsVisible = false; return;
        }
        (tools.Child as IDisposable)?.Dispose();
        Button close = PanelParts.IconButton(AppIcons.Close, "Close", () => ShowLayer(ToolLayer.None), 14);
        DockPanel.SetDock(close, Dock.Right);
        TextBlock heading = new() { Text = layer is ToolLayer.Tree ? "Files" : "Go to line", Classes = { "panel-title" } };
        DockPanel bar = new(); bar.Children.Add(close); bar.Children.Add(heading);
        Border header = PanelParts.Bar(bar);
        DockPanel.SetDock(header, Dock.Top);
        StackPanel body = new();
        (line.Parent as Panel)?.Children.Remove(line);
        if (layer is ToolLayer.Tree) body.Children.Add(new FileBrowser(browser, state));
        else
        {
            DockPanel numberHeader = PanelParts.Section(out TextBlock numberTitle, out TextBlock numberActions);
            PanelParts.ShowSection(numberHeader, numberTitle, numberActions, "Line", null);
            body.Children.Add(numberHeader);
            body.Children.Add(line);
            StackPanel actions = new() { Classes = { "panel-buttons" } };
            actions.Children.Add(PanelParts.TextButton("Go", "primary", () =>
            {
                // Text that does not parse as an integer leaves the overlay open; a parsed value
                // is handed to state.Navigate, which then closes it.
                if (int.TryParse(line.Text, out int target)) { state.Navigate(target); ShowLayer(ToolLayer.None); }
                return Task.CompletedTask;
            }));
            body.Children.Add(actions);
        }
        tools.Child = new LayerView(header, body); tools.IsVisible = true;
    }
    /// <summary>
    /// Wraps a header bar and a scrolling body; disposal reaches only direct children of the body
    /// that implement IDisposable, and the body is assumed to be a Panel.
    /// </summary>
    private sealed class LayerView : DockPanel, IDisposable
    {
        private readonly Control body;
        public LayerView(Border bar, Control body)
        {
            this.body = body;
            Children.Add(bar);
            Children.Add(new ScrollViewer { Content = body });
        }
        public void Dispose()
        {
            foreach (IDisposable disposable in ((Panel)body).Children.OfType<IDisposable>())
                disposable.Dispose();
        }
    }
    /// <summary>
    /// Reprompts with the previous text and an error note until the entry is valid or the dialog is
    /// dismissed; e.g. with 12 pages, "15" reprompts, while "3" requests zero-based page 2.
    /// </summary>
    private async Task GoToPageAsync(OpenPdf pdf)
    {
        int count = pdf.Document.Pages.Count;
        string value = string.Empty;
        bool invalid = false;
        try
        {
            while (true)
            {
                var page = new TextBox { Text = value };
                AutomationProperties.SetName(page, "Page");
                page.AttachedToVisualTree += (_, _) => page.Focus();
                var body = new StackPanel { Spacing = 8 };
                body.Children.Add(page);
                if (invalid)
                    body.Children.Add(FileViewerUi.Note($"Enter a page from 1 to {count}.", "error"));
                // The closing token lets DisposeAsync end an open dialog; the resulting
                // cancellation is swallowed by the catch below.
                if (!await plugin.Ui.ConfirmAsync(
                    new ConfirmationRequest("Go to page", $"The document has {count} pages.", "Go", false, body), closing.Token))
                    return;
                value = page.Text ?? string.Empty;
                // NumberStyles.None rejects signs, spaces and separators, so only plain digits
                // within 1..count pass.
                if (int.TryParse(value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int requested)
                    && requested >= 1 && requested <= count)
                {
                    pdf.RequestPage(requested - 1);
                    return;
                }
                invalid = true;
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or InvalidOperationException or NotSupportedException)
        { }
    }
    private void BuildFind()
    {
        AutomationProperties.SetName(findQuery, "Find in current view");
        // Typing reruns Find with the whole query; its returned count becomes the new total.
        findQuery.TextChanged += (_, _) => RunFind(view => view.Find(findQuery.Text ?? string.Empty));
        findQuery.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Enter)
            {
                args.Handled = true;
                // Enter steps forward, Shift+Enter backward; the step returns null so the previous
                // total is kept.
                RunFind(view =>
                {
                    if (args.KeyModifiers.HasFlag(KeyModifiers.Shift)) view.FindPrevious();
                    else view.FindNext();
                    return null;
                });
            }
            else if (args.Key == Key.Escape)
            {
                args.Handled = true;
                CloseFind();
            }
        };
        Button previous = PanelParts.IconButton(AppIcons.Chevron, "Previous match", () => RunFind(view => { view.FindPrevious(); return null; }), 10, -90);
        Button next = PanelParts.IconButton(AppIcons.Chevron, "Next match", () => RunFind(view => { view.FindNext(); return null; }), 10, 90);
        Button close = PanelParts.IconButton(AppIcons.Close, "Close Find", CloseFind, 12);
        var arrows = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(6, 0, 0, 0) };
        arrows.Children.AddRange([findCount, previous, next, close]);
        DockPanel.SetDock(arrows, Dock.Right);
        var row = findRow;
        var layout = new DockPanel();
        layout.Children.Add(arrows);
        layout.Children.Add(findQuery);
        row.Child = layout;
        findCount.Text = "No matches";
    }
    private void ToggleFind()
    {
        if (findRow.IsVisible) { CloseFind(); return; }
        findRow.IsVisible = true;
        find.Classes.Set("active", true);
        // Focus is posted at Loaded priority so it runs after the row that was just made visible
        // has been laid out.
        Dispatcher.UIThread.Post(() => findQuery.Focus(), DispatcherPriority.Loaded);
    }
    /// <summary>
    /// Does nothing when the view cannot find; e.g. Find returns 5, then FindNext returns null, so
    /// the count stays 5 and the label reads "CurrentMatch of 5".
    /// </summary>
    private void RunFind(Func<IFileFind, int?> step)
    {
        if (content.Content is not IFileFind view) return;
        int count = step(view) ?? lastCount;
        lastCount = count;
        findCount.Text = count == 0 ? "No matches" : $"{view.CurrentMatch} of {count}";
    }
    /// <summary>
    /// Re-applies a non-empty query after a view update, keeping the match count current for the
    /// new content.
    /// </summary>
    private void FindAgain()
    {
        string query = findQuery.Text ?? string.Empty;
        if (query.Length > 0) RunFind(view => view.Find(query));
    }
    private void CloseFind()
    {
        findRow.IsVisible = false;
        find.Classes.Set("active", false);
        ClearFind();
    }
    private void ClearFind()
    {
        // The empty Find clears highlights only when the view had matches; the query and label are
        // reset regardless.
        if (content.Content is IFileFind view && lastCount > 0) view.Find(string.Empty);
        lastCount = 0;
        findQuery.Text = string.Empty;
        findCount.Text = "No matches";
    }
    public async ValueTask DisposeAsync()
    {
        // The disposed flag makes repeat calls no-ops and makes queued refreshes return early;
        // cancelling closing first ends any open page dialog before its source is disposed.
        if (disposed) return; disposed = true; await closing.CancelAsync(); closing.Dispose();
        state.Changed -= refresh.Request;
        (tools.Child as IDisposable)?.Dispose();
        if (markdownChanges is not null) await markdownChanges.DisposeAsync();
    }
}
