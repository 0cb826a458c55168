using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Git.Contracts;

namespace Taldenix.Agent.Plugins.Git;

/// <summary>The selected file's commits, or a branch's.</summary>
internal sealed class GitHistoryView : UserControl, IGitView, IDisposable
{
    private readonly GitWorkspaceState state;
    private readonly UiRefresh refresh;
    private readonly ScrollViewer scroller;
    private readonly global::Taldenix.Agent.Plugins.Git.GitParts.KeptScroll kept;
    private readonly TextBlock empty = PanelParts.Note("Choose View History on a changed file or a branch.");
    private readonly DockPanel header;
    private readonly TextBlock title;
    private readonly TextBlock count;
    private readonly StackPanel rows = new();
    private readonly Button more;
    private readonly KeyedViews<string, object, Button> rowViews;
    /// <summary>The last rendered history, skipped unless it changes.</summary>
    private GitWorkspaceShown? shown;
    /// <summary>The commit chosen by a click, remembered across a rebuild.</summary>
    private string? chosen;
    /// <summary>The search text carried through the rows.</summary>
    private string query = string.Empty;
    private bool disposed;

    internal GitHistoryView(GitWorkspaceState state)
    {
        this.state = state;
        AutomationProperties.SetName(this, "History");
        header = PanelParts.Section(out title, out count);
        more = PanelParts.TextButton(
            "More",
            "secondary",
            LoadMoreAsync);
        more.Margin = new Thickness(10, 8, 10, 4);
        more.HorizontalAlignment = HorizontalAlignment.Left;
        // File rows and commit rows are kept apart by their keys.
        rowViews = new KeyedViews<string, object, Button>(Key, Row, Show);
        var drawer = new StackPanel { Margin = new Thickness(0, 6) };
        drawer.Children.AddRange([empty, header, rows, more]);
        scroller = new ScrollViewer { Content = drawer };
        kept = new global::Taldenix.Agent.Plugins.Git.GitParts.KeptScroll(scroller);
        Content = scroller;
        refresh = new UiRefresh(Render, DispatcherPriority.Background);
        this.state.Changed += refresh.Request;
        Render();
    }

    public string SearchPlaceholder => "Search history";

    /// <summary>Shows only the rows whose messages or commit ids match the query.</summary>
    public void Filter(string query)
    {
        this.query = query;
        foreach (Button row in rows.Children.OfType<Button>())
        {
            // Rows of any other type stay visible whatever the query is.
            row.IsVisible = row.Tag switch
            {
                GitHistoryRow file => global::Taldenix.Agent.Plugins.Git.GitParts.Matches(file.Subject, query) || global::Taldenix.Agent.Plugins.Git.GitParts.Matches(file.ShortOid, query),
                GitCommitRow commit => global::Taldenix.Agent.Plugins.Git.GitParts.Matches(commit.Subject, query) || global::Taldenix.Agent.Plugins.Git.GitParts.Matches(commit.ShortOid, query),
                _ => true
            };
        }
    }

    /// <summary>Keeps the scroll of this view.</summary>
    public void Leave()
    {
        kept.Leave();
    }
    /// <summary>Puts the scroll back.</summary>
    public void Return()
    {
        kept.Return();
    }

    public void Dispose()
    {
        disposed = true;
        state.Changed -= refresh.Request;
    }

    /// <summary>File rows and commit rows are keyed apart by their oids.</summary>
    private static string Key(object row) => row switch
    {
        GitHistoryRow file => $"file:{file.Oid}",
        GitCommitRow commit => $"commit:{commit.Oid}",
        _ => throw new ArgumentException("Unknown history row.", nameof(row))
    };

    private void Render()
    {
        if (disposed)
        {
            return;
        }

        GitWorkspaceShown current = state.Shown;
        // An equal state means nothing to redraw; a render that repeats would rebuild the menus
        // and reset row visibility for nothing.
        if (current == shown)
        {
            return;
        }

        shown = current;
        // What is shown follows which history was asked for.
        var (heading, items, hasMore) = current.HistoryOf switch
        {
            GitHistoryOf.File when current.FileHistory is { } history =>
                (Path.GetFileName(history.Path),
                 (IReadOnlyList<object>)[.. history.Rows],
                 history.HasMore),
            GitHistoryOf.Branch when current.BrowsedBranch is { } branch =>
                (GitNames.Branch(branch),
                 (IReadOnlyList<object>)[.. current.BranchHistory],
                 current.BranchHistoryHasMore),
            _ => (null, [], false)
        };
        // The note and the header are opposites, so exactly one of them shows.
        empty.IsVisible = heading is null;
        header.IsVisible = heading is not null;
        if (heading is not null)
        {
            PanelParts.ShowSection(header, title, count, $"History of {heading}", null);
        }
        rowViews.Apply(rows.Children, items);
        more.IsVisible = hasMore;
        foreach (Button row in rows.Children.OfType<Button>())
        {
            // A rebuild may reuse or replace buttons, so the selection is set again from the
            // remembered key rather than kept on the buttons.
            row.Classes.Set("selected", row.Tag is { } held && Key(held) == chosen);
        }
        // Rows just built or refilled show every commit, so the current search is applied again
        // after each render.
        Filter(query);
    }

    /// <summary>A blank row, started once with its handler.</summary>
    private Button Row(object item)
    {
        Button button = PanelParts.Row();
        TextBlock when = PanelParts.Detail();
        TextBlock text = PanelParts.Name();
        button.Content = new DockPanel { Children = { when, text } };
        // A click selects the row and remembers its commit.
        button.Click += (_, _) =>
        {
            if (button.Tag is not { } held)
            {
                return;
            }

            // The key, not the button, is remembered, because the button can be reused for another
            // commit on the next render.
            chosen = Key(held);
            foreach (Button row in rows.Children.OfType<Button>())
            {
                row.Classes.Set("selected", ReferenceEquals(row, button));
            }
        };
        Show(button, item);
        return button;
    }

    /// <summary>Fills a row with its commit's details, again when the row is reused.</summary>
    private void Show(Button button, object item)
    {
        button.Tag = item;
        // Row builds the content as a dock panel holding the date then the subject, and these
        // casts rely on that order.
        DockPanel panel = (DockPanel)button.Content!;
        TextBlock when = (TextBlock)panel.Children[0];
        TextBlock text = (TextBlock)panel.Children[1];
        // A file commit and a branch's carry their details in different shapes.
        var (subject, author, time, oid, shortOid) = item switch
        {
            GitHistoryRow file => (file.Subject, file.Author, file.AuthorTime, file.Oid, file.ShortOid),
            GitCommitRow commit => (commit.Subject, commit.Author, commit.AuthorTime, commit.Oid, commit.ShortOid),
            _ => throw new ArgumentException("Unknown history row.", nameof(item))
        };
        text.Text = subject;
        when.Text = GitNames.ShortDate(time);
        // The tooltip follows the user's culture and local time, while the commit id line stays as
        // given.
        ToolTip.SetTip(button, string.Create(CultureInfo.CurrentCulture, $"{subject}\n{author}, {time.ToLocalTime():g}\n{shortOid}"));
        AutomationProperties.SetName(button, $"Commit {shortOid}");
        // A fresh menu is built on each fill, so a reused row never keeps the items of the commit
        // it showed before.
        var menu = new ContextMenu();
        if (item is GitHistoryRow row)
        {
            // A file's commit can be opened or compared with the working tree.
            menu.Items.Add(GitParts.Item("View Version", () => state.ViewVersionAsync(row)));
            menu.Items.Add(GitParts.Item("Compare with Working Tree", () => state.CompareWithWorkingTreeAsync(row)));
        }
        RowCopy.Add(menu, button,
            ("Copy commit id", () => Task.FromResult<string?>(oid)),
            ("Copy message", () => state.ReadCommitMessageAsync(oid, CancellationToken.None)));
        button.ContextMenu = menu;
    }

    /// <summary>The commits after the last ones, of whichever history is shown.</summary>
    private Task LoadMoreAsync()
    {
        // Whichever history was last rendered decides which one to extend, so a click before the
        // first render extends the file history.
        return shown?.HistoryOf == GitHistoryOf.Branch
        ? state.LoadMoreBranchHistoryAsync()
        : state.LoadMoreHistoryAsync();
    }
}

/// <summary>How the views write branch names, counts and dates.</summary>
internal static class GitNames
{
    /// <summary>The branch's name without its refs/heads/ or refs/remotes/ prefix.</summary>
    internal static string Branch(string refName)
    {
        if (refName.StartsWith("refs/heads/", StringComparison.Ordinal))
        {
            return refName["refs/heads/".Length..];
        }
        // Only one prefix is stripped; a name with neither prefix is returned as it is, so
        // "refs/tags/v1" stays whole.
        return refName.StartsWith("refs/remotes/", StringComparison.Ordinal)
        ? refName["refs/remotes/".Length..]
        : refName;
    }

    /// <summary>The counts of commits ahead and behind, as arrows.</summary>
    internal static string AheadBehind(int? ahead, int? behind)
    {
        string fromAhead = ahead is > 0 ? string.Create(CultureInfo.InvariantCulture, $"↑{ahead}") : string.Empty;
        string fromBehind = behind is > 0 ? string.Create(CultureInfo.InvariantCulture, $"↓{behind}") : string.Empty;
        // A space is put only between two parts, so 2 ahead and 3 behind gives "↑2 ↓3", 2 ahead
        // alone gives "↑2", and zero or null on both gives an empty string.
        return fromAhead.Length > 0 && fromBehind.Length > 0
        ? $"{fromAhead} {fromBehind}"
        : $"{fromAhead}{fromBehind}";
    }

    /// <summary>A date with no time, or with the year when it is not this one.</summary>
    internal static string ShortDate(DateTimeOffset time)
    {
        DateTimeOffset local = time.ToLocalTime();
        // The year is compared in local time, so a commit from last December reads "Dec 3, 2023"
        // style while one from this year reads "Dec 3".
        return local.ToString(local.Year == DateTimeOffset.Now.Year ? "MMM d" : "MMM d, yyyy", CultureInfo.CurrentCulture);
    }
}
