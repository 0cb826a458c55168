/*
 * Renders a workspace file tree from the model's current snapshot as nested file and directory
 * rows. Model Changed events go through UiRefresh, which batches them into a background-priority
 * Render. Render skips unchanged snapshots, then updates the error and no-session notes and
 * reconciles the top-level rows through KeyedViews. Directory rows get their own KeyedViews from
 * the same Rows factory, so the whole tree reconciles level by level. Clicks call back into the
 * model: OpenAsync for files with the shared viewer state, and ToggleAsync for directories.
 */
namespace Taldenix.Agent.Plugins.FileViewer;

using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Icons;

internal sealed class FileBrowser : UserControl, IDisposable
{
    /// <summary>
    /// One width serves the file marker, the chevron slot and the child indent, so each child's
    /// name sits exactly one MarkerWidth right of its parent's.
    /// </summary>
    private const double MarkerWidth = 14;
    private readonly BrowserModel model;
    private readonly FileViewerState state;
    private readonly UiRefresh refresh;
    private readonly TextBlock error;
    private readonly TextBlock unselected;
    private readonly StackPanel roots;
    private readonly KeyedViews<(string, bool), BrowserRow, Control> rows;
    private BrowserShown shown;
    private bool disposed;

    public FileBrowser(BrowserModel model, FileViewerState state)
    {
        this.model = model;
        this.state = state;
        unselected = PanelParts.Note("Select a session to browse its files.");
        error = PanelParts.Status(string.Empty, true);
        roots = new StackPanel();
        rows = Rows();
        AutomationProperties.SetName(this, "Workspace files");

        // Browser heading with an icon-only refresh.
        var header = PanelParts.Section(out var title, out var by);
        PanelParts.ShowSection(header, title, by, "Workspace files", null);

        var refreshButton = PanelParts.IconButton(AppIcons.Refresh, "Refresh", () => this.model.RefreshAsync(), MarkerWidth, 0);
        DockPanel.SetDock(refreshButton, Dock.Right);
        ((Panel)header).Children.Insert(0, refreshButton);
        var heading = new StackPanel();
        heading.Children.Add(header);
        heading.Children.Add(error);
        heading.Children.Add(unselected);
        heading.Children.Add(roots);
        Content = heading;

        // Coalesce model changes into one background render.
        refresh = new UiRefresh(Render, DispatcherPriority.Background);
        this.model.Changed += refresh.Request;
        // This first render runs synchronously, so the controls match the current snapshot before
        // any Changed event arrives.
        Render();
    }

    private void Render()
    {
        // A refresh queued before Dispose can still run, and this guard keeps it away from the
        // controls.
        if (disposed)
            return;
        var shown = model.Shown;
        // Snapshots compared equal with == cause no work, so several Changed events carrying the
        // same state cost one comparison each.
        if (shown == this.shown)
            return;
        this.shown = shown;
        error.Text = shown.Error;
        error.IsVisible = shown.Error is not null;
        unselected.IsVisible = !shown.Selected;
        // Rows with a matching key are updated in place through the update delegate in Rows, and
        // other rows are built by its factory.
        rows.Apply(roots.Children, shown.Roots);
    }

    /// <summary>Builds the workspace/directory keyed rows.</summary>
    private KeyedViews<(string Path, bool Directory), BrowserRow, Control> Rows() =>
        new(
            row => (row.Path, row.Directory),
            row => row.Directory ? new DirectoryRow(this, row) : FileButton(row),
            (control, row) =>
            {
                // The key includes the Directory flag, so a given key always maps to the same
                // control kind and this cast matches what the factory built.
                if (control is DirectoryRow dir)
                    dir.Show(row);
                else
                    ShowFile((Button)control, row);
            },
            null);

    private Button FileButton(BrowserRow row)
    {
        var path = row.Path;
        var file = PanelParts.Row();
        var marker = new Panel { Width = MarkerWidth };
        DockPanel.SetDock(marker, Dock.Left);
        var name = PanelParts.Name();
        name.Margin = new Thickness(8, 0);
        file.Content = new DockPanel { Children = { marker, name } };
        // The path captured here stays correct because path is part of the key, so this button is
        // only ever updated with rows for the same path.
        file.Click += (_, _) => model.OpenAsync(path, state);
        file.ContextMenu = CopyMenu(file, path);
        ShowFile(file, row);
        return file;
    }

    private static void ShowFile(Button file, BrowserRow row)
    {
        ((TextBlock)((DockPanel)file.Content!).Children[1]).Text =
            row.Name + (row.Allowed ? string.Empty : " (Outside workspace)");
        // Rows outside the workspace stay listed but disabled, with the suffix explaining why.
        file.IsEnabled = row.Allowed;
        ToolTip.SetTip(file, row.Path);
        AutomationProperties.SetName(file, row.Name + (row.Allowed ? string.Empty : " (Outside workspace)"));
    }

    /// <summary>Context menu that copies the row's path.</summary>
    private static ContextMenu CopyMenu(Control row, string path) =>
        RowCopy.Menu(row, new (string, Func<Task<string>>)[] { ("Copy path", () => Task.FromResult(path)) });

    public void Dispose()
    {
        // The flag is set before unsubscribing, so a render that is already queued returns early.
        disposed = true;
        model.Changed -= refresh.Request;
    }

    /// <summary>A directory: toggle, chevron in a fixed-width slot, indented children.</summary>
    private sealed class DirectoryRow : StackPanel
    {
        private readonly Button toggle;
        private readonly Icon chevron;
        private readonly TextBlock name;
        private readonly StackPanel body;
        private readonly TextBlock error;
        private readonly StackPanel children;
        private readonly TextBlock empty;
        private readonly KeyedViews<(string, bool), BrowserRow, Control> rows;
        private BrowserRow row;

        public DirectoryRow(FileBrowser browser, BrowserRow row)
        {
            this.row = row;
            toggle = PanelParts.Row();
            chevron = new Icon { Source = AppIcons.Chevron, Width = 8, Height = 8 };
            chevron.Bind(Icon.ForegroundProperty, chevron.GetResourceObservable("muted.brush"));
            name = PanelParts.Name();
            var path = row.Path;

            var chevronSlot = new Panel { Width = MarkerWidth };
            chevronSlot.Children.Add(chevron);
            DockPanel.SetDock(chevronSlot, Dock.Left);
            name.Margin = new Thickness(8, 0);
            toggle.Content = new DockPanel { Children = { chevronSlot, name } };
            // This reads the field at click time instead of the constructor argument, so the
            // latest Show decides the direction: an expanded row sends ToggleAsync(path, false).
            toggle.Click += (_, _) => browser.model.ToggleAsync(path, !this.row.Expanded);
            toggle.ContextMenu = CopyMenu(toggle, path);

            // The left margin indents children by one MarkerWidth per nesting level.
            body = new StackPanel { Margin = new Thickness(MarkerWidth, 0, 0, 0) };
            error = PanelParts.Status(string.Empty, true);
            children = new StackPanel();
            empty = PanelParts.Status("Empty directory", false);
            body.Children.Add(error);
            body.Children.Add(children);
            body.Children.Add(empty);

            rows = browser.Rows();
            Children.Add(toggle);
            Children.Add(body);
            Show(row);
        }

        public void Show(BrowserRow shown)
        {
            row = shown;
            name.Text = shown.Name + (shown.Allowed ? string.Empty : " (Outside workspace or cycle)");
            // Rotating the chevron by 90 degrees marks the directory as expanded, and a null
            // transform restores the collapsed pose.
            chevron.RenderTransform = shown.Expanded ? new RotateTransform(90) : null;
            toggle.IsEnabled = shown.Allowed;
            ToolTip.SetTip(toggle, shown.Path);
            AutomationProperties.SetName(toggle, name.Text);
            AutomationProperties.SetHelpText(toggle, shown.Expanded ? "Open" : "Closed");
            body.IsVisible = shown.Expanded;
            error.Text = shown.Error;
            error.IsVisible = shown.Error is not null;
            // The empty note appears only when there are no children and no error, so a failed
            // listing shows just the error.
            empty.IsVisible = shown.Children.Count == 0 && shown.Error is null;
            rows.Apply(children.Children, shown.Children);
        }
    }
}
