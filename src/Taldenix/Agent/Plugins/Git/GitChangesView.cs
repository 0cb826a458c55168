using System.Globalization;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

using Taldenix.Agent.Common.UI.Controls;

using static Taldenix.Agent.Common.UI.Controls.PanelParts;

namespace Taldenix.Agent.Plugins.Git;

/// <summary>
///     The Changes page — staged, unstaged and conflicted files, the commit message, and the remote
///     actions and the repository's in-flight operation.
/// </summary>
internal sealed class GitChangesView : UserControl, IGitView, IDisposable
{
    /// <summary>
    ///     Why "open in Files" is unavailable, for tooltip and for a disabled item.
    /// </summary>
    private const string NoSessionFiles = "Files opens the files of a session.";

    /// <summary>
    ///     What this page renders from.
    /// </summary>
    private readonly GitWorkspaceState state;

    /// <summary>
    ///     Schedules a render when the state changes.
    /// </summary>
    private readonly UiRefresh refresh;

    /// <summary>
    ///     The scroll the workspace returns to where the reader left it.
    /// </summary>
    private readonly ScrollViewer scroller;

    /// <summary>
    ///     Where this view left the scroll.
    /// </summary>
    private readonly GitParts.KeptScroll kept;

    /// <summary>
    ///     What shows instead when nothing is selected.
    /// </summary>
    private readonly TextBlock unselected;

    /// <summary>
    ///     Everything a selected repository shows.
    /// </summary>
    private readonly StackPanel body = new();

    /// <summary>
    ///     The commit message.
    /// </summary>
    private readonly TextBox message = new()
    {
        PlaceholderText = "Commit message",
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinLines = 2,
        MaxLines = 2
    };

    /// <summary>
    ///     Commits what is staged.
    /// </summary>
    private readonly Button commit;

    /// <summary>
    ///     Fetches from the remote.
    /// </summary>
    private readonly Button fetch;

    /// <summary>
    ///     Pulls from the remote.
    /// </summary>
    private readonly Button pull;

    /// <summary>
    ///     Pushes to the remote.
    /// </summary>
    private readonly Button push;

    /// <summary>
    ///     What is mid-way.
    /// </summary>
    private readonly TextBlock operation;

    /// <summary>
    ///     Carries the operation forward once the conflicts are resolved.
    /// </summary>
    private readonly Button continueButton;

    /// <summary>
    ///     Abandons the operation.
    /// </summary>
    private readonly Button abort;

    /// <summary>
    ///     The operation block.
    /// </summary>
    private readonly StackPanel operationPanel;

    /// <summary>
    ///     The conflicted files.
    /// </summary>
    private readonly StackPanel conflicts = new();

    /// <summary>
    ///     The staged-changes section.
    /// </summary>
    private readonly DockPanel stagedHeader;

    /// <summary>
    ///     The staged-changes heading.
    /// </summary>
    private readonly TextBlock stagedTitle;

    /// <summary>
    ///     The staged-changes count.
    /// </summary>
    private readonly TextBlock stagedCount;

    /// <summary>
    ///     The staged changes.
    /// </summary>
    private readonly StackPanel staged = new();

    /// <summary>
    ///     The working-tree-changes section.
    /// </summary>
    private readonly DockPanel changesHeader;

    /// <summary>
    ///     The working-tree-changes heading.
    /// </summary>
    private readonly TextBlock changesTitle;

    /// <summary>
    ///     The changes count.
    /// </summary>
    private readonly TextBlock changesCount;

    /// <summary>
    ///     The unstaged changes.
    /// </summary>
    private readonly StackPanel changes = new();

    /// <summary>
    ///     The conflict rows, kept as the open repository's conflicts change.
    /// </summary>
    private readonly KeyedViews<string, string, DockPanel> conflictRows;

    /// <summary>
    ///     The staged change rows.
    /// </summary>
    private readonly KeyedViews<(string Path, bool Staged), GitChangeRow, Button> stagedRows;

    /// <summary>
    ///     The unstaged change rows.
    /// </summary>
    private readonly KeyedViews<(string Path, bool Staged), GitChangeRow, Button> changeRows;

    /// <summary>
    ///     The state last rendered.
    /// </summary>
    private GitWorkspaceShown? shown;

    /// <summary>
    ///     The change whose diff is open.
    /// </summary>
    private (string Path, bool Staged)? chosen;

    /// <summary>
    ///     The search filter.
    /// </summary>
    private string query = string.Empty;

    /// <summary>
    ///     Whether this view has been disposed.
    /// </summary>
    private bool disposed;

    /// <summary>
    ///     Initializes a new instance of the <see cref="GitChangesView" /> class.
    /// </summary>
    /// <param name="state">What to render from.</param>
    internal GitChangesView(GitWorkspaceState state)
    {
        this.state = state;
        AutomationProperties.SetName(this, "Changes");

        unselected = Note("Select a repository in the repository list.");

        AutomationProperties.SetName(message, "Commit message");
        message.Classes.Add("panel-text");
        // Both this handler and Render compare the text with shown.CommitMessage. That comparison
        // stops an edit and a render from echoing each other in a loop.
        message.TextChanged += (_, _) =>
        {
            // A pass applies the message it shows; only the reader's own edit is reported.
            if (shown is not null && message.Text != shown.CommitMessage)
            {
                this.state.SetCommitMessage(message.Text ?? string.Empty);
            }
        };

        // These actions are started with CancellationToken.None, so nothing on this page can
        // cancel them.
        commit = TextButton("Commit Staged", "primary", () => this.state.CommitStagedAsync(CancellationToken.None));
        fetch = TextButton("Fetch", "secondary", () => this.state.FetchAsync(CancellationToken.None));
        pull = TextButton("Pull", "secondary", () => this.state.PullAsync(CancellationToken.None));
        push = TextButton("Push", "secondary", () => this.state.PushAsync(CancellationToken.None));

        StackPanel primary = new();
        primary.Classes.Add("panel-buttons");
        primary.Children.AddRange([commit, fetch, pull, push]);

        operation = Status(string.Empty);
        continueButton = TextButton("Continue", "primary", () => this.state.ContinueAsync(CancellationToken.None));
        abort = TextButton("Abort", "secondary", () => this.state.AbortAsync(CancellationToken.None));

        StackPanel operationButtons = new();
        operationButtons.Classes.Add("panel-buttons");
        operationButtons.Children.AddRange([continueButton, abort]);

        DockPanel conflictsHeader = Section(out TextBlock conflictsTitle, out TextBlock conflictsCount);
        ShowSection(conflictsHeader, conflictsTitle, conflictsCount, "Conflicts", null);
        operationPanel = new StackPanel();
        operationPanel.Children.AddRange([operation, operationButtons, conflictsHeader, conflicts]);

        // A conflict row shows only its path, which is also its key, so a kept row needs no
        // update.
        conflictRows = new KeyedViews<string, string, DockPanel>(
            path => path,
            ConflictRow,
            (_, _) => { });
        // Rows are keyed by path and staged flag together. A file with both staged and unstaged
        // edits gets one distinct row in each list.
        stagedRows = new KeyedViews<(string, bool), GitChangeRow, Button>(
            change => (change.Path, change.Staged),
            ChangeRow,
            ShowChange);
        changeRows = new KeyedViews<(string, bool), GitChangeRow, Button>(
            change => (change.Path, change.Staged),
            ChangeRow,
            ShowChange);

        stagedHeader = Section(out stagedTitle, out stagedCount);
        changesHeader = Section(out changesTitle, out changesCount);

        body.Children.AddRange([message, primary, operationPanel, stagedHeader, staged, changesHeader, changes]);

        StackPanel page = new() { Margin = new Thickness(0, 6) };
        page.Children.Add(unselected);
        page.Children.Add(body);
        scroller = new ScrollViewer { Content = page };
        kept = new GitParts.KeptScroll(scroller);
        Content = scroller;

        // Renders run at background priority, through UiRefresh, when the state raises Changed.
        refresh = new UiRefresh(Render, Avalonia.Threading.DispatcherPriority.Background);
        this.state.Changed += refresh.Request;
        // The first render runs now so the page is filled before any state change.
        Render();
    }

    /// <inheritdoc />
    public string SearchPlaceholder => "Search changes";

    /// <inheritdoc />
    public void Filter(string query)
    {
        this.query = query;
        foreach (Button row in staged.Children.Concat(changes.Children).OfType<Button>())
        {
            // A row with no GitChangeRow in its Tag is hidden while filtering.
            row.IsVisible = row.Tag is GitChangeRow change && GitParts.Matches(change.Path, query);
        }
    }

    /// <inheritdoc />
    public void Leave() => kept.Leave();

    /// <inheritdoc />
    public void Return() => kept.Return();

    /// <inheritdoc />
    public void Dispose()
    {
        disposed = true;
        // Unsubscribing lets the shared state stop holding this view alive.
        state.Changed -= refresh.Request;
    }

    /// <summary>
    ///     Shows whatever the state currently is, where this page shows it.
    /// </summary>
    private void Render()
    {
        // A render already requested can still arrive after Dispose. This check makes it a no-op.
        if (disposed)
        {
            return;
        }

        GitWorkspaceShown next = state.Shown;
        // Render is skipped when the state object is unchanged. Each change must therefore surface
        // as a new or unequal Shown value, or this page will not redraw.
        if (next == shown)
        {
            return;
        }

        // shown is assigned before message.Text is set below. The TextChanged handler compares
        // against shown.CommitMessage, so the text this pass writes matches and is not sent back
        // to the state.
        shown = next;
        bool selected = next.SelectedRepository is not null;
        bool idle = next.RunningAction is null;

        // With no repositories at all, the "select a repository" note stays hidden too.
        unselected.IsVisible = !selected && next.Repositories.Count > 0;
        body.IsVisible = selected;

        // Writing the same text again would still raise TextChanged and could move the caret while
        // the user types. Only a real difference is applied.
        if (message.Text != next.CommitMessage)
        {
            message.Text = next.CommitMessage;
        }

        // The page splits one change list into staged and unstaged. A path can appear in both.
        GitChangeRow[] staging = [.. next.Changes.Where(change => change.Staged)];
        GitChangeRow[] working = [.. next.Changes.Where(change => !change.Staged)];

        // Commit needs no running action, at least one staged change and a message that is not
        // blank.
        commit.IsEnabled = idle && staging.Length > 0 && !string.IsNullOrWhiteSpace(next.CommitMessage);
        fetch.IsEnabled = idle;
        pull.IsEnabled = idle;
        push.IsEnabled = idle;
        // Example: Ahead = 3 shows "Push ↑3". A missing branch, or Ahead of null or 0, shows plain
        // "Push". The invariant culture keeps the digits the same in every locale.
        push.Content = next.CurrentBranch?.Ahead is > 0 and var ahead
            ? string.Create(CultureInfo.InvariantCulture, $"Push ↑{ahead}")
            : "Push";

        operationPanel.IsVisible = next.Operation is not null;
        operation.Text = next.Operation is null ? string.Empty : $"A {next.Operation} is in progress.";
        // Continue stays disabled while any conflict is unresolved. Abort only waits for the
        // running action to finish.
        continueButton.IsEnabled = idle && next.Conflicts.Count == 0;
        abort.IsEnabled = idle;

        conflictRows.Apply(conflicts.Children, next.Conflicts);

        ShowSection(stagedHeader, stagedTitle, stagedCount, "Staged Changes", staging.Length);
        ShowSection(changesHeader, changesTitle, changesCount, "Changes", working.Length);

        stagedRows.Apply(staged.Children, staging);
        changeRows.Apply(changes.Children, working);

        // CanOpenInFiles is read once per pass. The menus built below keep that value until the
        // next render.
        bool canOpen = state.CanOpenInFiles;
        foreach (Button row in staged.Children.Concat(changes.Children).OfType<Button>())
        {
            if (row.Tag is not GitChangeRow change)
            {
                continue;
            }

            // Row selection is restored after rows are added or reused. It matches on path and
            // staged together, so only one of a file's two rows is marked.
            row.Classes.Set(
                "selected",
                chosen is { } pair && pair.Path == change.Path && pair.Staged == change.Staged);
            GitParts.RowMenu(row, menu => Fill(menu, row, change, canOpen));
        }

        // The filter is applied again because rows created by this pass would otherwise stay
        // visible regardless of the query.
        Filter(query);
    }

    /// <summary>
    ///     A conflicted file's name and resolve, kept as the conflicts change.
    /// </summary>
    /// <param name="path">The file.</param>
    /// <returns>Its row.</returns>
    private DockPanel ConflictRow(string path)
    {
        DockPanel row = new() { Margin = new Thickness(10, 0) };
        Button resolve = TextButton("Resolve", "secondary", () => state.ResolveAsync(path, CancellationToken.None));
        AutomationProperties.SetName(resolve, "Resolve " + path);
        DockPanel.SetDock(resolve, Dock.Right);
        row.Children.Add(resolve);
        row.Children.Add(new TextBlock { Text = path, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        return row;
    }

    /// <summary>
    ///     One working-tree change's row, kept as its state is reported.
    /// </summary>
    /// <param name="change">The change the row serves when clicked.</param>
    /// <returns>The row.</returns>
    private Button ChangeRow(GitChangeRow change)
    {
        Button row = Row();

        TextBlock kind = new() { Classes = { "git-kind" } };
        DockPanel.SetDock(kind, Dock.Left);

        TextBlock directory = Detail("folder");

        TextBlock name = PanelParts.Name();
        name.Margin = new Thickness(8, 0);

        DockPanel content = new();
        content.Children.AddRange([kind, directory, name]);
        row.Content = content;

        row.Click += (_, _) =>
        {
            // Rows are kept and reused across renders, and ShowChange rewrites Tag each time. The
            // click reads Tag so it acts on the change the row shows now, not the one it was built
            // with.
            if (row.Tag is not GitChangeRow change)
            {
                return;
            }

            chosen = (change.Path, change.Staged);
            foreach (Button other in staged.Children.Concat(changes.Children).OfType<Button>())
            {
                other.Classes.Set("selected", other == row);
            }

            // ViewOf picks the diff to open. A staged row shows its staged diff. An unstaged row
            // whose path is also staged shows the unstaged diff. Any other unstaged row shows the
            // working tree against HEAD.
            state.OpenChangeAsync(change, ViewOf(change), CancellationToken.None);
        };

        ShowChange(row, change);
        return row;
    }

    /// <summary>
    ///     Writes a change's kind, name and directory into its row.
    /// </summary>
    /// <param name="row">The row.</param>
    /// <param name="change">What it shows.</param>
    private void ShowChange(Button row, GitChangeRow change)
    {
        row.Tag = change;
        // The casts rely on the child order ChangeRow builds: kind, directory, then name.
        // Reordering that AddRange breaks them.
        DockPanel content = (DockPanel)row.Content!;
        TextBlock kind = (TextBlock)content.Children[0];
        TextBlock directory = (TextBlock)content.Children[1];
        TextBlock name = (TextBlock)content.Children[2];

        kind.Text = Letter(change.Kind);
        // A reused row may change kind, so every kind class is removed first. Without this, a row
        // that went from added to modified would keep both styles.
        kind.Classes.Remove("modified");
        kind.Classes.Remove("added");
        kind.Classes.Remove("deleted");
        kind.Classes.Remove("conflicted");
        kind.Classes.Remove("untracked");
        kind.Classes.Remove("renamed");
        // The class is the enum name in lower case, for example Renamed becomes "renamed". A new
        // GitChangeKind needs its class added to the removals above.
        kind.Classes.Add(change.Kind.ToString().ToLowerInvariant());

        // Example: "src/app/main.cs" gives the name "main.cs" and the directory "src/app". A path
        // with no '/' gives the whole path as the name and an empty directory.
        int separator = change.Path.LastIndexOf('/');
        name.Text = separator < 0 ? change.Path : change.Path[(separator + 1)..];
        directory.Text = separator < 0 ? string.Empty : change.Path[..separator];

        string shown = change.OriginalPath is null
            ? change.Path
            : change.OriginalPath + " → " + change.Path;
        ToolTip.SetTip(row, $"{shown}\n{change.Kind}");
        AutomationProperties.SetName(row, (change.Staged ? "Staged " : "Changed ") + change.Path);
    }

    /// <summary>
    ///     Which diff a change is asked as.
    /// </summary>
    /// <param name="change">The change.</param>
    /// <returns>Its diff.</returns>
    private GitFileView ViewOf(GitChangeRow change) =>
        change.Staged ? GitFileView.Staged
        : shown?.Changes.Any(other => other.Staged && other.Path == change.Path) == true
            ? GitFileView.Unstaged
            : GitFileView.WorkingAgainstHead;

    /// <summary>
    ///     Fills a change row's menu, against what it can do.
    /// </summary>
    /// <param name="menu">The menu.</param>
    /// <param name="row">Its row.</param>
    /// <param name="change">The change.</param>
    /// <param name="canOpen">Whether the session's checkout opens in Files.</param>
    private void Fill(ContextMenu menu, Button row, GitChangeRow change, bool canOpen)
    {
        menu.Items.Add(GitParts.Item("Open Diff", () => state.OpenChangeAsync(change, ViewOf(change), CancellationToken.None)));
        // A deleted file has nothing to open in Files. The tooltip explains the disabled item only
        // when the missing session is the reason.
        menu.Items.Add(GitParts.Item("Open in Files", () => state.OpenInFilesAsync(change, CancellationToken.None), canOpen && change.Kind != GitChangeKind.Deleted, canOpen ? null : NoSessionFiles));
        menu.Items.Add(change.Staged
            ? GitParts.Item("Unstage", () => state.UnstageAsync(change, CancellationToken.None))
            : GitParts.Item("Stage", () => state.StageAsync(change, CancellationToken.None)));
        // Added and untracked files have no committed history to show, so the item is disabled for
        // them.
        menu.Items.Add(GitParts.Item("View History", () => state.ShowFileHistoryAsync(change.Path, CancellationToken.None), change.Kind is not (GitChangeKind.Added or GitChangeKind.Untracked)));
        menu.Items.Add(new Separator());
        // Ignore applies only to untracked, unstaged files.
        menu.Items.Add(GitParts.Item("Ignore", () => state.IgnoreAsync(change, CancellationToken.None), !change.Staged && change.Kind == GitChangeKind.Untracked));
        // Delete is offered only for unstaged changes whose file still exists.
        menu.Items.Add(GitParts.Item("Delete…", () => state.DeleteAsync(change, CancellationToken.None), !change.Staged && change.Kind is not GitChangeKind.Deleted));
        RowCopy.Add(menu, row, ("Copy path", () => Task.FromResult(state.FullPathOf(change))));
    }

    /// <summary>
    ///     A change kind's letter.
    /// </summary>
    /// <param name="kind">The kind.</param>
    /// <returns>Its letter.</returns>
    private static string Letter(GitChangeKind kind) => kind switch
    {
        GitChangeKind.Added => "A",
        GitChangeKind.Untracked => "U",
        GitChangeKind.Renamed => "R",
        GitChangeKind.Deleted => "D",
        GitChangeKind.Conflicted => "C",
        _ => "M"
    };
}
