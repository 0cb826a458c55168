/*
 * Shows a workspace snapshot's branches as three grouped lists of clickable rows, with a context
 * menu per row and two header menus for merging and rebasing. A workspace change only requests a
 * redraw; Render runs later through UiRefresh and does nothing when the snapshot equals the last
 * one drawn. Each Group hands KeyedViews a RefName key, a row builder (BranchRow) and a row
 * updater (ShowBranch). The chosen branch and the search text live on the view and are reapplied
 * after every render, because rows may be new or reused.
 */
namespace Taldenix.Agent.Plugins.Git;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Common.Git;

// The "Branches" view in the shell's view list. It owns no session of its
// own: it reads the repository and branches the state already holds, and
// checkout, merge, rebase and creating a branch all run through the state.
// The rows are grouped Local / Origin / other worktrees.
//
// A branch row's context menu offers Checkout, Merge into the current branch,
// Rebase the current branch onto it, New Branch From…, View History (which
// switches to History with the branch) and copying the branch name. Merge and
// rebase also live on the "Merge…" / "Rebase…" buttons at the head of the tab,
// which ask which branch they merge or rebase onto.
internal sealed class GitBranchesView : UserControl, IGitView, IDisposable
{
    private readonly GitWorkspaceState state;
    private readonly Action showHistory;
    private readonly BranchCreateEditor editor;
    private readonly UiRefresh refresh;
    private readonly ScrollViewer scroller;
    /// <summary>
    /// Leave and Return are forwarded here so the scroll offset is handled across view switches.
    /// </summary>
    private readonly GitParts.KeptScroll kept;
    private readonly StackPanel body = new();
    private readonly Group local;
    private readonly Group origin;
    private readonly Group elsewhere;
    private readonly Button merge;
    private readonly Button rebase;
    /// <summary>
    /// The last snapshot drawn, compared with == in Render to skip repeated work.
    /// </summary>
    private GitWorkspaceShown? shown;
    /// <summary>
    /// RefName of the last clicked row, matched again on each render so the highlight follows the
    /// branch rather than the Button.
    /// </summary>
    private string? chosen;
    /// <summary>
    /// Kept so Render can reapply the search to rows it has just built or updated.
    /// </summary>
    private string query = string.Empty;
    private bool disposed;

    internal GitBranchesView(GitWorkspaceState state, Action showHistory)
    {
        this.state = state;
        this.showHistory = showHistory;
        editor = new BranchCreateEditor(state, state.Ui);
        AutomationProperties.SetName(this, "Branches");

        // Starts the new branch from the current branch, or from "HEAD" when the snapshot has
        // none; without a selected repository the click does nothing.
        var create = PanelParts.TextButton("New Branch", "secondary", () =>
        {
            var current = shown;
            return current?.SelectedRepository is not { } repo
                ? Task.CompletedTask
                : editor.ShowAsync(repo, current.CurrentBranch?.RefName ?? "HEAD");
        });
        // The lambda reads the merge field only when clicked, after the constructor has assigned
        // it, so the flyout can anchor to this button.
        merge = PanelParts.TextButton("Merge…", "secondary", () => ChooseBranch(merge, merge: true));
        rebase = PanelParts.TextButton("Rebase…", "secondary", () => ChooseBranch(rebase, merge: false));
        body.Children.Add(new StackPanel
            { Classes = { "panel-buttons" }, Children = { create, merge, rebase } });

        // Arguments are title, initially open, chevron when open, and row limit; only the worktree
        // group starts closed and caps its list at 4 rows.
        local = new Group(this, "Local", true, false, null);
        origin = new Group(this, "Origin", true, false, null);
        elsewhere = new Group(this, "In other worktrees", false, true, 4);
        foreach (var group in new[] { local, origin, elsewhere })
        {
            body.Children.Add(group.Section);
        }

        scroller = new ScrollViewer
        {
            Content = new StackPanel { Margin = new Thickness(0, 6), Children = { body } },
        };
        kept = new GitParts.KeptScroll(scroller);
        Content = scroller;

        // Changed only requests a refresh; the first Render runs directly below so the view is
        // filled before any change arrives.
        refresh = new UiRefresh(Render, DispatcherPriority.Background);
        this.state.Changed += refresh.Request;
        Render();
    }

    public string SearchPlaceholder => "Search branches";

    public void Filter(string query)
    {
        this.query = query;
        foreach (var group in new[] { local, origin, elsewhere })
        {
            group.Filter(query);
        }
    }

    public void Leave() => kept.Leave();

    public void Return() => kept.Return();

    /// <summary>
    /// Setting the flag makes a refresh that is already queued return at once in Render.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        state.Changed -= refresh.Request;
    }

    /// <summary>
    /// Every row Button across all three groups, used for the single-selection highlight and for
    /// menu setup.
    /// </summary>
    private IEnumerable<Button> AllRows() =>
        local.Rows.Children.Concat(origin.Rows.Children).Concat(elsewhere.Rows.Children).OfType<Button>();

    private void Render()
    {
        // Guards against a refresh queued before Dispose unsubscribed.
        if (disposed)
        {
            return;
        }
        var current = state.Shown;
        if (current == shown)
        {
            return;
        }
        shown = current;

        // With no repository the whole body, buttons included, is hidden.
        body.IsVisible = current.SelectedRepository is not null;
        // Each branch lands in exactly one group: Origin takes every origin branch, and non-origin
        // branches split on whether another worktree holds them.
        local.Show(current.Branches.Where(branch => !branch.Origin && branch.CheckedOutElsewhere is null).ToList());
        origin.Show(current.Branches.Where(branch => branch.Origin).ToList());
        elsewhere.Show(current.Branches.Where(branch => !branch.Origin && branch.CheckedOutElsewhere is not null).ToList());

        // Merge and rebase run against the checked-out branch, and only while
        // no other action is running.
        var usable = current.RunningAction is null;
        // Chained assignment gives both buttons the same state; with no current branch there is
        // nothing to merge into or rebase.
        merge.IsEnabled = rebase.IsEnabled = usable && current.CurrentBranch is not null;

        foreach (var row in AllRows())
        {
            if (row.Tag is GitBranchRow branch)
            {
                row.Classes.Set("selected", branch.RefName == chosen);
                // Rebuilt with this render's snapshot so menu labels and enabled flags name the
                // current branch of that snapshot.
                GitParts.RowMenu(row, menu => Fill(menu, row, branch, current));
            }
        }
        // Rows just built are visible by default, so the current search and limits must be applied
        // again.
        Filter(query);
    }

    /// <summary>
    /// ShowBranch finds the parts by child index, so the order mark, divergence, tag, name must
    /// stay. Mark docks left, divergence takes the default left dock, tag docks right and the last
    /// child, name, fills the rest.
    /// </summary>
    private Button BranchRow(GitBranchRow row)
    {
        var button = PanelParts.Row();
        var marker = new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // Bound to the resource rather than set once, so the dot follows the brush if the resource
        // changes.
        marker.Bind(Shape.FillProperty, marker.GetResourceObservable("ok.brush"));
        var mark = new Panel { Width = 14, Children = { marker } };
        DockPanel.SetDock(mark, Dock.Left);
        var divergence = PanelParts.Detail();
        var tag = PanelParts.Tag("in use", null);
        DockPanel.SetDock(tag, Dock.Right);
        var name = PanelParts.Name();
        name.Margin = new Thickness(8, 0);
        button.Content = new DockPanel
        {
            Children =
            {
                mark,
                divergence,
                tag,
                name,
            },
        };
        button.Click += (_, _) =>
        {
            // Reads Tag instead of capturing the row, since ShowBranch replaces Tag when a reused
            // row gets a newer copy of the branch.
            if (button.Tag is not GitBranchRow picked)
            {
                return;
            }
            chosen = picked.RefName;
            // Clears every other row so only one row across all groups is highlighted.
            foreach (var candidate in AllRows())
            {
                candidate.Classes.Set("selected", candidate == button);
            }
        };
        ShowBranch(button, row);
        return button;
    }

    /// <summary>
    /// For example, a branch checked out in another worktree hides its divergence text, shows the
    /// "in use" tag and gets the tooltip "Checked out in " plus that place. The current branch
    /// shows its dot and the word "current".
    /// </summary>
    private static void ShowBranch(Button button, GitBranchRow row)
    {
        button.Tag = row;
        var grid = (DockPanel)button.Content!;
        var children = grid.Children;
        var mark = (Panel)children[0];
        var divergence = (TextBlock)children[1];
        var tag = (Border)children[2];
        var name = (TextBlock)children[3];
        ((Visual)mark.Children[0]).IsVisible = row.Current;
        name.Text = row.DisplayName;
        divergence.Text = row.Current ? "current" : GitNames.AheadBehind(row.Ahead, row.Behind);
        divergence.IsVisible = row.CheckedOutElsewhere is null;
        tag.IsVisible = row.CheckedOutElsewhere is not null;
        ToolTip.SetTip(button, row.CheckedOutElsewhere is { } where ? "Checked out in " + where : row.DisplayName);
        AutomationProperties.SetName(button, "Branch " + row.DisplayName);
    }

    /// <summary>
    /// Checkout is disabled for the current branch and for one another worktree holds; merge and
    /// rebase are only disabled for the current branch.
    /// </summary>
    private void Fill(ContextMenu menu, Button button, GitBranchRow row, GitWorkspaceShown current)
    {
        var currentName = current.CurrentBranch?.DisplayName ?? "HEAD";
        menu.Items.Add(GitParts.Item(
            row.CheckedOutElsewhere is null ? "Checkout" : "Checkout (in another worktree)",
            () => state.CheckoutAsync(row.RefName), enabled: !row.Current && row.CheckedOutElsewhere is null));
        menu.Items.Add(GitParts.Item(
            "Merge '" + row.DisplayName + "' into '" + currentName + "'",
            () => state.MergeAsync(row.RefName), enabled: !row.Current));
        menu.Items.Add(GitParts.Item(
            "Rebase '" + currentName + "' onto '" + row.DisplayName + "'",
            () => state.RebaseAsync(row.RefName), enabled: !row.Current));
        menu.Items.Add(GitParts.Item(
            "New Branch From…", () => editor.ShowAsync(current.SelectedRepository!, row.RefName)));
        // Switches to the History view first, then asks the state to load this branch's history.
        menu.Items.Add(GitParts.Item("View History", async () =>
        {
            showHistory();
            await state.ShowBranchHistoryAsync(row.RefName);
        }));
        RowCopy.Add(menu, button, ("Copy branch name", () => Task.FromResult(row.DisplayName)));
    }

    // Offers every other existing branch as the one to merge into the current
    // branch, or to rebase the current branch onto.
    private Task ChooseBranch(Control anchor, bool merge)
    {
        // Uses the last rendered snapshot, so the list matches what the rows show, origin and
        // other-worktree branches included.
        if (shown is not { } current)
        {
            return Task.CompletedTask;
        }
        var currentName = current.CurrentBranch?.DisplayName ?? "HEAD";
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var branch in current.Branches.Where(branch => !branch.Current))
        {
            menu.Items.Add(merge
                ? GitParts.Item("Merge '" + branch.DisplayName + "' into '" + currentName + "'",
                    () => state.MergeAsync(branch.RefName))
                : GitParts.Item("Rebase '" + currentName + "' onto '" + branch.DisplayName + "'",
                    () => state.RebaseAsync(branch.RefName)));
        }
        if (menu.Items.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "No other branch", IsEnabled = false });
        }
        // Returns at once; merge or rebase only runs when an item in the flyout is picked.
        menu.ShowAt(anchor);
        return Task.CompletedTask;
    }

    // One of the collapsible branch lists of this page.
    private sealed class Group
    {
        private readonly string title;
        /// <summary>
        /// Null means no cap: every matching row is shown.
        /// </summary>
        private readonly int? limit;
        private readonly TextBlock count;
        private readonly TextBlock moreText = PanelParts.Name();
        private readonly Button more = PanelParts.Row();
        private readonly KeyedViews<string, GitBranchRow, Button> rows;
        private string query = string.Empty;
        /// <summary>
        /// Set by the "more" row and never cleared, so the group stays uncapped afterwards.
        /// </summary>
        private bool expanded;

        public Group(GitBranchesView view, string title, bool open, bool chevronWhenOpen, int? limit)
        {
            this.title = title;
            this.limit = limit;
            rows = new KeyedViews<string, GitBranchRow, Button>(
                row => row.RefName,
                view.BranchRow,
                GitBranchesView.ShowBranch);
            var mark = new Panel { Width = 14 };
            DockPanel.SetDock(mark, Dock.Left);
            moreText.Margin = new Thickness(8, 0);
            more.Content = new DockPanel { Children = { mark, moreText } };
            more.Click += (_, _) =>
            {
                expanded = true;
                Filter(query);
            };
            Section = PanelParts.CollapsibleSection(
                title,
                new StackPanel { Children = { Rows, more } },
                open,
                !chevronWhenOpen,
                out count);
            // Keeps the open/closed help text in step when the user expands or collapses the
            // section.
            Section.PropertyChanged += (_, args) =>
            {
                if (args.Property == Expander.IsExpandedProperty)
                {
                    ShowOpen();
                }
            };
            ShowOpen();
        }

        public Expander Section { get; }

        public StackPanel Rows { get; } = new();

        public void Show(IReadOnlyList<GitBranchRow> branches)
        {
            rows.Apply(Rows.Children, branches);
            // The count is the group's total, not the number left visible by the search.
            count.Text = branches.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Section.SetValue(AutomationProperties.NameProperty,
                $"{title}, {branches.Count}");
        }

        public void Filter(string text)
        {
            query = text;
            // The cap applies only with a limit, before "more" is clicked and while the search
            // text is empty.
            var all = limit is null || expanded || text.Length > 0;
            var shown = 0;
            foreach (var button in Rows.Children.OfType<Button>())
            {
                var matches = button.Tag is GitBranchRow row && GitParts.Matches(row.DisplayName, text);
                // Because of the &&, shown counts only matching rows; with limit 4 the first four
                // matches stay visible and later ones are hidden.
                button.IsVisible = matches && (all || shown++ < limit);
            }
            // Counts every row past the limit whether or not it matches. With 10 rows and limit 4,
            // the row reads "… 6 more".
            var hidden = ((IReadOnlyList<Control>)Rows.Children).Count - (limit ?? 0);
            more.IsVisible = !all && hidden > 0;
            moreText.Text = $"… {hidden} more";
            more.SetValue(AutomationProperties.NameProperty, moreText.Text);
        }

        /// <summary>
        /// Help text reports whether the section is open, for assistive tools.
        /// </summary>
        private void ShowOpen()
        {
            Section.SetValue(AutomationProperties.HelpTextProperty,
                Section.IsExpanded ? "Open" : "Closed");
        }
    }
}
