/*
 * Builds the Git panel's top bar: a repository combo box, a branch label, a refresh button and a
 * search box, all driven by a GitWorkspaceState. When the state raises Changed, the UiRefresh runs
 * Render at background priority. Render compares the state's Shown snapshot with the last one
 * drawn, rebuilds the combo items through KeyedViews and updates the branch text. The setting flag
 * is raised whenever this code itself changes the search text or the selection, so those changes
 * are not handled as user input. Choices in the combo box turn into async state calls, or expand a
 * root's repository group.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Icons;
using System.Globalization;
using System.IO;

namespace Taldenix.Agent.Plugins.Git;

/// <summary>The repository selector, the current branch and the search box.</summary>
internal sealed class GitBar : UserControl, IDisposable
{
    /// <summary>
    /// Per root, this many repositories are listed before a "more" entry. For example, 8 rows show
    /// 5 repositories followed by "… 3 more".
    /// </summary>
    private const int ShownRepositories = 5;
    private readonly GitWorkspaceState state;
    private readonly Action<string> searched;
    private readonly ComboBox selector = new();
    private readonly KeyedViews<string, GitSelectorEntry, ComboBoxItem> entries;
    private readonly TextBlock branch = new()
    {
        TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        Classes = { "panel-title" }
    };
    private readonly Border branchBox = new();
    private readonly TextBox search = new();
    private readonly UiRefresh refresh;
    /// <summary>
    /// Last snapshot drawn, compared with state.Shown so that Render skips work when nothing
    /// changed.
    /// </summary>
    private GitWorkspaceShown shown;
    /// <summary>
    /// While setting is true, the TextChanged and SelectionChanged handlers ignore the changes that
    /// code makes itself.
    /// </summary>
    private bool setting, disposed;
    /// <summary>
    /// Roots whose full repository list was opened with a "more" entry.
    /// </summary>
    private readonly HashSet<string> expanded = new(StringComparer.Ordinal);

    internal GitBar(GitWorkspaceState state, Action<string> searched)
    {
        this.state = state;
        this.searched = searched;
        // Items are matched across renders by entry.Key. Create builds an item for a new key and
        // Update refreshes an item that already exists.
        entries = new(entry => entry.Key, Create, Update);
        selector.Classes.Add("panel-selector");
        AutomationProperties.SetName(selector, "Repository");
        // The closed box shows only the entry name, while the dropdown uses ItemTemplate with its
        // detail text.
        selector.SelectionBoxItemTemplate = new FuncDataTemplate<GitSelectorEntry?>((entry, _) => new TextBlock
        {
            Text = entry?.Name,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });
        selector.SelectionChanged += (_, _) => Chosen();
        Icon icon = new()
        {
            Source = AppIcons.Branch,
            Width = 12,
            Height = 12,
            Margin = new(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(icon, Dock.Left);
        branchBox.Child = new DockPanel { Children = { icon, branch } };
        branchBox.Classes.Add("git-branch");
        AutomationProperties.SetName(branchBox, "Branch");
        Button refreshButton = PanelParts.IconButton(AppIcons.Refresh, "Refresh",
            () => state.RefreshAsync(CancellationToken.None), 14);
        search.Classes.Add("panel-search");
        AutomationProperties.SetName(search, "Search");
        // Only typed text reaches the searched callback, because the Query setter raises setting
        // first.
        search.TextChanged += (_, _) => { if (!setting) searched(search.Text ?? string.Empty); };
        search.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Escape) return;
            args.Handled = true;
            // Clearing the text fires TextChanged with setting false, so the empty query is still
            // reported through searched.
            search.Text = string.Empty;
        };
        Grid grid = new() { ColumnSpacing = 6 };
        // Columns in order: selector, branch, refresh button (auto width), search box, which takes
        // the remaining space.
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 72, MaxWidth = 150 });
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 64, MaxWidth = 120 });
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 96 });
        Grid.SetColumn(branchBox, 1);
        Grid.SetColumn(refreshButton, 2);
        Grid.SetColumn(search, 3);
        grid.Children.AddRange([selector, branchBox, refreshButton, search]);
        Content = PanelParts.Bar(grid);
        refresh = new(Render, DispatcherPriority.Background);
        state.Changed += refresh.Request;
        // A direct call fills the bar at once instead of waiting for the first Changed event.
        Render();
    }

    internal string Query
    {
        get => search.Text ?? string.Empty;
        set
        {
            // An equal value returns early, so no TextChanged event is raised.
            if (search.Text == value) return;
            // A query replacement is not a search the user typed.
            setting = true;
            try { search.Text = value; }
            finally { setting = false; }
        }
    }

    internal string Placeholder { set => search.PlaceholderText = value; }

    public void Dispose()
    {
        // Setting disposed makes any Render still queued do nothing.
        disposed = true;
        state.Changed -= refresh.Request;
    }

    private void Render()
    {
        if (disposed) return;
        GitWorkspaceShown current = state.Shown;
        if (current == shown) return;
        // A different source collapses every expanded group again. On the first render shown is
        // null, so the set is cleared while it is still empty.
        if (current.Source != shown?.Source) expanded.Clear();
        shown = current;
        ShowEntries(current);
        GitRepositoryRow? row = current.Selected;
        // Fallback order is the current branch's display name, then the selected row's branch,
        // then "(detached)" for a selected row with no branch, and an empty string when no row is
        // selected.
        string name = current.CurrentBranch?.DisplayName ?? row?.Branch ??
            (row is null ? string.Empty : "(detached)");
        branch.Text = name;
        ToolTip.SetTip(branchBox, name.Length == 0 ? null : name);
        ToolTip.SetTip(selector, row?.Worktree);
    }

    private void ShowEntries(GitWorkspaceShown current)
    {
        // Applying items and the selection raises SelectionChanged, and setting makes Chosen
        // ignore those events.
        setting = true;
        try
        {
            entries.Apply(selector.Items, Entries(current));
            // Repository entries are keyed by worktree path, so the selected worktree finds its
            // item directly.
            selector.SelectedItem = current.SelectedRepository is { } selected
                ? entries.Find(selected) : null;
        }
        finally { setting = false; }
    }

    /// <summary>
    /// Key identifies an entry across renders. Repositories use their worktree path and other
    /// entries use prefixed or fixed keys. Group holds the root for header, repository and "more"
    /// entries.
    /// </summary>
    private sealed record GitSelectorEntry(
        string Key, GitSelectorKind Kind, string Name, string? Detail, string? Tip, string? Group = null);

    private enum GitSelectorKind
    {
        Header,
        Repository,
        More,
        Action,
        Separator
    }

    private List<GitSelectorEntry> Entries(GitWorkspaceShown current)
    {
        List<GitSelectorEntry> entries = [];
        foreach ((int index, string root) in current.Roots.Index())
        {
            List<GitRepositoryRow> rows = [.. current.Repositories.Where(row => row.Root == root)];
            // The first root keeps its header even when it has no repositories, while empty later
            // roots are left out.
            if (index > 0 && rows.Count == 0) continue;
            // Only the first root is named after an OwnerSource. Every other root uses its last
            // folder name, with the trailing separator trimmed first so that "/a/b/" gives "b".
            string title = current.Source switch
            {
                OwnerSource { Worker: false } when index == 0 => "This session",
                OwnerSource when index == 0 => "This worker",
                _ => Path.GetFileName(Path.TrimEndingDirectorySeparator(root))
            };
            entries.Add(new("header:" + root, GitSelectorKind.Header, title, null, null, root));
            int selected = rows.FindIndex(row => row.Worktree == current.SelectedRepository);
            // A group shows every row when the user expanded it, when it has five or fewer rows,
            // or when the selection sits past the first five. FindIndex returns -1 when nothing is
            // selected, so that case alone does not expand the group.
            bool expanded = this.expanded.Contains(root) || rows.Count <= ShownRepositories
                || selected >= ShownRepositories;
            IEnumerable<GitRepositoryRow> shown = expanded ? rows : rows.Take(ShownRepositories);
            foreach (GitRepositoryRow row in shown)
                entries.Add(new(row.Worktree, GitSelectorKind.Repository, row.DisplayName,
                    Detail(row), row.Worktree, root));
            if (!expanded)
                entries.Add(new("more:" + root, GitSelectorKind.More,
                    string.Create(CultureInfo.InvariantCulture, $"… {rows.Count - ShownRepositories} more"),
                    null, null, root));
        }
        entries.Add(new("separator", GitSelectorKind.Separator, string.Empty, null, null));
        // "Session repositories" appears only while a folder is shown and a session is being
        // followed.
        if (current.Source is FolderSource && current.FollowedSession is not null)
            entries.Add(new("session", GitSelectorKind.Action, "Session repositories", null, null));
        entries.Add(new("folder", GitSelectorKind.Action, "Open folder…", null, null));
        return entries;
    }

    /// <summary>
    /// Because ?? binds looser than +, a diagnostic replaces the whole text. Otherwise branch main
    /// with 3 changed and 2 staged gives "main · 3 · 2 staged".
    /// </summary>
    private static string Detail(GitRepositoryRow row) =>
        row.Diagnostic ?? string.Create(CultureInfo.InvariantCulture,
        $"{row.Branch} · {row.Changed}")
        + (row.Staged > 0 ? string.Create(CultureInfo.InvariantCulture, $" · {row.Staged} staged") : "")
        + (row.Conflicted > 0 ? string.Create(CultureInfo.InvariantCulture, $" · {row.Conflicted} conflicted") : "");

    private void Chosen()
    {
        // Returns for code-driven changes and for a cleared selection.
        if (setting || selector.SelectedItem is not ComboBoxItem { Content: GitSelectorEntry entry })
            return;
        switch (entry.Kind)
        {
            case GitSelectorKind.Repository:
                // Choosing the repository that is already selected makes no call, and no restore
                // is posted because that item is already the selection.
                if (entry.Key != shown?.SelectedRepository)
                    state.SelectRepositoryAsync(entry.Key, CancellationToken.None);
                return;
            case GitSelectorKind.More:
                if (entry.Group is not null) expanded.Add(entry.Group);
                // The rebuild is posted until the current event finishes. The redrawn list holds
                // the full group and resets the selection, and reopening the dropdown keeps the
                // list in front of the user.
                Dispatcher.UIThread.Post(() =>
                {
                    GitWorkspaceShown? current = shown;
                    if (current is not null) ShowEntries(current);
                    selector.IsDropDownOpen = true;
                });
                return;
            // Action entries are told apart by key: "folder" opens a folder, and the other one
            // switches to the session.
            case GitSelectorKind.Action when entry.Key == "folder":
                state.ChooseFolderAsync(CancellationToken.None);
                break;
            case GitSelectorKind.Action:
                state.UseSessionAsync(CancellationToken.None);
                break;
        }
        // The dropdown has not finished closing while its event is still
        // running; restore the selector after that.
        Dispatcher.UIThread.Post(() =>
        {
            setting = true;
            try { selector.SelectedItem = shown?.SelectedRepository is { } selected ? entries.Find(selected) : null; }
            finally { setting = false; }
        });
    }

    /// <summary>
    /// One template is shared by all items. Headers are shown in upper case, and name-only entries
    /// return a bare TextBlock.
    /// </summary>
    private static readonly FuncDataTemplate<GitSelectorEntry?> ItemTemplate = new((entry, _) =>
    {
        if (entry is null) return new TextBlock();
        if (entry.Kind == GitSelectorKind.Header)
            return new TextBlock { Text = entry.Name.ToUpperInvariant(), Classes = { "panel-section-title" } };
        TextBlock name = new()
        {
            Text = entry.Name,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new(0, 0, 8, 0)
        };
        if (entry.Detail is null) return name;
        TextBlock detail = PanelParts.Detail([]);
        detail.Text = entry.Detail;
        // The detail is added first, so the name, as the last child, fills the rest of the
        // DockPanel.
        return new DockPanel { Children = { detail, name } };
    });

    private static ComboBoxItem Create(GitSelectorEntry entry)
    {
        ComboBoxItem item = new();
        item.Classes.Add("git-selector-item");
        Update(item, entry);
        return item;
    }

    private static void Update(ComboBoxItem item, GitSelectorEntry entry)
    {
        bool separator = entry.Kind == GitSelectorKind.Separator;
        // Separators show a Separator control directly, without the template.
        item.ContentTemplate = separator ? null : ItemTemplate;
        item.Content = separator ? new Separator { Margin = new(0, 4) } : entry;
        // Headers and separators are disabled, so they cannot be selected.
        item.IsEnabled = entry.Kind is GitSelectorKind.Repository
            or GitSelectorKind.More or GitSelectorKind.Action;
        item.Classes.Set("git-selector-header", entry.Kind == GitSelectorKind.Header);
        item.Padding = separator ? new(0) : new(10, 4);
        ToolTip.SetTip(item, entry.Tip);
        // The accessible name includes the detail text when there is one.
        AutomationProperties.SetName(item, entry.Detail is null
            ? entry.Name : $"{entry.Name}, {entry.Detail}");
    }
}
