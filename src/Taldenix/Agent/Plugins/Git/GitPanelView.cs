using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Agent.Plugins.Git;

/// <summary>The Git panel's tabs, search bar and views, one view shown at a time.</summary>
internal sealed class GitPanelView : UserControl, IDisposable
{
    private readonly GitWorkspaceState state;
    private readonly PanelTabs<GitView> tabs;
    private readonly GitBar bar;
    private readonly TextBlock running = PanelParts.Status(string.Empty, false);
    private readonly TextBlock diagnostic = PanelParts.Status(string.Empty, true);
    private readonly TextBlock message = PanelParts.Note(string.Empty);
    private readonly GitChangesView changes;
    private readonly GitBranchesView branches;
    private readonly GitHistoryView history;
    private readonly GitDocumentView document;
    private readonly Dictionary<GitView, string> queries = new()
    {
        [GitView.Changes] = string.Empty,
        [GitView.Branches] = string.Empty,
        [GitView.History] = string.Empty
    };
    /// <summary>Repaints when the state changes.</summary>
    private readonly UiRefresh refresh;
    /// <summary>The last rendered state; a render is skipped unless it changes.</summary>
    private GitWorkspaceShown? shown;
    /// <summary>The chosen view, kept across a document window.</summary>
    private GitView view;
    /// <summary>The tab clicked while a document was open, shown when it closes.</summary>
    private GitView? afterClose;
    private bool disposed;

    internal GitPanelView(GitWorkspaceState state)
    {
        this.state = state;
        Styles.Add(new GitStyles());
        AutomationProperties.SetName(this, "Git panel");
        tabs = new PanelTabs<GitView>("Git views", TabClicked);
        // Styled as a second tier of tabs.
        tabs.Classes.Add("second");
        bar = new GitBar(state, Searched);
        changes = new GitChangesView(state);
        branches = new GitBranchesView(state, () => Show(GitView.History));
        history = new GitHistoryView(state);
        document = new GitDocumentView(state.CloseDocument);
        // The views are stacked in one place.
        var views = new Panel { Children = { changes, branches, history, document, message } };
        // Tabs, search bar and status lines docked at the top.
        var panel = new DockPanel();
        foreach (Control item in new Control[] { tabs, bar, running, diagnostic })
        {
            DockPanel.SetDock(item, Dock.Top);
            panel.Children.Add(item);
        }
        panel.Children.Add(views);
        Content = panel;
        bar.Placeholder = Of(view).SearchPlaceholder;
        refresh = new UiRefresh(Render, DispatcherPriority.Background);
        this.state.Changed += refresh.Request;
        Render();
    }

    public void Dispose()
    {
        disposed = true;
        state.Changed -= refresh.Request;
        bar.Dispose();
        changes.Dispose();
        branches.Dispose();
        history.Dispose();
    }

    private IGitView Of(GitView key) => key switch
    {
        GitView.Branches => branches,
        GitView.History => history,
        _ => changes
    };

    private void Render()
    {
        if (disposed)
        {
            return;
        }

        GitWorkspaceShown current = state.Shown;
        // The last one rendered, skipped unless it changes.
        if (current == shown)
        {
            return;
        }

        GitWorkspaceShown? previous = shown;
        shown = current;
        running.Text = current.RunningAction is { } action ? $"Running: {action}…" : null;
        running.IsVisible = current.RunningAction is not null;
        diagnostic.Text = current.Diagnostic;
        diagnostic.IsVisible = current.Diagnostic is not null;
        if (current.Document is null)
        {
            // The document closed: back to the clicked tab or to where it was opened from.
            if (previous?.Document is { } closed)
            {
                // A tab clicked while the document was open wins over the view the document came
                // from.
                Show(afterClose ?? closed.Request.ReturnView, returning: true);
                afterClose = null;
            }
            else if (current.SelectedRepository is { } repository
                     && repository != previous?.SelectedRepository)
            {
                // A session or repository choice opens the changes.
                Show(GitView.Changes);
            }
            else if (current.HistoryOf is { } history
                     && (history != previous?.HistoryOf
                         || current.FileHistory?.Path != previous?.FileHistory?.Path
                         || current.BrowsedBranch != previous?.BrowsedBranch))
            {
                // A new history to browse opens the history view.
                Show(GitView.History);
            }
        }
        else if (previous?.Document is null)
        {
            // A document opens: keep the scroll of the view behind it.
            Of(view).Leave();
        }

        Apply();
    }

    /// <summary>Switches to a view, keeping the scroll of the one left.</summary>
    private void Show(GitView key, bool returning = false)
    {
        // While a document covers the views, the old view's scroll was already saved when the
        // document opened, so it is not saved again.
        if (key != view && shown?.Document is null)
        {
            Of(view).Leave();
        }

        view = key;
        bar.Placeholder = Of(key).SearchPlaceholder;
        // Each tab keeps its own search text, and switching tabs puts that text back in the bar.
        bar.Query = queries[key];
        // Restore the scroll, unless a document covers the view.
        if (returning || shown?.Document is null)
        {
            Of(key).Return();
        }
        Apply();
    }

    /// <summary>The chrome and the one shown view, one view at a time.</summary>
    private void Apply()
    {
        GitWorkspaceShown? current = shown;
        GitDocumentShown? shownDocument = current?.Document;
        // The message takes precedence over every view: no source, then scanning, then no
        // repositories found; a null message means repositories exist.
        string? plainMessage = current?.Source is null
        ? "Select a session, or choose Open folder… in the repository list."
        : current.Repositories.Count > 0
        ? null
        : current.Scanning
        ? "Looking for repositories…"
        : current.Source is FolderSource
        ? "No Git repositories found in this folder."
        : "No Git repositories found in this session's folders.";
        message.Text = plainMessage;
        message.IsVisible = plainMessage is not null && shownDocument is null;
        bar.IsVisible = shownDocument is null;
        document.IsVisible = shownDocument is not null;
        if (shownDocument is not null)
        {
            document.Show(shownDocument);
        }
        foreach (GitView key in Enum.GetValues<GitView>())
        {
            ((Control)Of(key)).IsVisible = shownDocument is null && plainMessage is null && key == view;
        }
        // While a document is open, the tab it came from stays checked.
        GitView checkedView = shownDocument?.Request.ReturnView ?? view;
        tabs.Show(Enum.GetValues<GitView>().Select(key => new PanelTab<GitView>(key, key.ToString(), key == checkedView)).ToList());
    }

    /// <summary>An open document closes to the tab's own view.</summary>
    private void TabClicked(GitView key)
    {
        if (shown?.Document is not null)
        {
            // The tab is remembered so that the render which sees the document closed switches to
            // it.
            afterClose = key;
            state.CloseDocument();
            return;
        }

        Show(key, returning: true);
    }

    private void Searched(string query)
    {
        // The query is stored under the current view before filtering, so it survives tab
        // switches.
        queries[view] = query;
        Of(view).Filter(query);
    }
}
