/*
 * Helpers that build menu items and row context menus, filter text by a query, and save a scroll
 * offset for later restoring.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Taldenix.Agent.Plugins.Git;

internal static class GitParts
{
    internal static MenuItem Item(string header, Func<Task> run, bool enabled = true, string? tip = null)
    {
        var item = new MenuItem
        {
            Header = header,
            IsEnabled = enabled,
        };
        if (tip is not null) ToolTip.SetTip(item, tip);
        // The returned task is ignored, so an exception thrown by run is not observed here.
        item.Click += (_, _) => run();
        return item;
    }

    internal static void RowMenu(Control row, Action<ContextMenu> fill)
    {
        // An open menu is left alone so its items are not cleared while shown; otherwise the
        // existing menu is reused and refilled.
        if (row.ContextMenu is { IsOpen: true }) return;
        var menu = row.ContextMenu ?? new ContextMenu();
        menu.Items.Clear();
        fill(menu);
        row.ContextMenu = menu;
    }

    /// <summary>
    /// An empty query matches every text; otherwise the match is a case-insensitive substring test.
    /// </summary>
    internal static bool Matches(string text, string query) =>
        query.Length == 0 || text.Contains(query, StringComparison.OrdinalIgnoreCase);

    internal sealed class KeptScroll(ScrollViewer viewer)
    {
        private Avalonia.Vector kept;

        public void Leave() => kept = viewer.Offset;

        /// <summary>
        /// Posting at Loaded priority restores the offset after new content has been laid out.
        /// </summary>
        public void Return() => Dispatcher.UIThread.Post(() => viewer.Offset = kept, DispatcherPriority.Loaded);
    }
}
