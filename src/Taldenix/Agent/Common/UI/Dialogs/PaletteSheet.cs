using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Taldenix.Agent.Common.UI.Dialogs;

/// <summary>
/// The command palette: one search box over a grouped list of what the user can
/// do -- commands as well as objects -- in the order the caller gives them. The palette holds no
/// command logic of its own; the surface hands it named items and each one carries its own Act.
/// Sections are data: the caller lists them in order, and a section only contributes rows for its
/// items, so one the shell does not provide is simply missing. Shown in the dialog layer, selections
/// close it, and the close button dismisses it through the same exit every sheet uses.
/// </summary>
public static class PaletteSheet
{
    public sealed record PaletteItem(string Section, string Label, string Detail, Func<Task> Act);

    /// <summary>A search match, or a centred heading the way the RStudio palette centres each group (design 7.15).</summary>
    private sealed record Row(string Section, PaletteItem? Item);

    public static Sheet Open(ModalLayer layer, IReadOnlyList<PaletteItem> items, Func<Task> closed)
    {
        var search = new TextBox { PlaceholderText = "Search commands, sessions and projects…" };
        search.Classes.Add("palette-input");
        var list = new ListBox { ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Row?>((row, _) => row is null ? null : RowView(row)) };
        list.Classes.Add("palette-list");
        var empty = new TextBlock { Text = "Nothing matches." };
        empty.Classes.Add("palette-empty");
        var fill = new StackPanel { Spacing = 8 };
        fill.Children.Add(search);
        fill.Children.Add(empty);
        fill.Children.Add(list);
        // The local functions below capture this variable, so it is declared before the sheet
        // exists and assigned once.
        Sheet? sheet = null;
        // Medium, like the quick switcher's sheet: the palette is a grouped command list
        // with headings, not a small form.
        sheet = new Sheet(layer, "Go to", fill, size: DialogSize.Medium, kind: "palette", targetName: "command-palette") { Dismissed = closed };

        void Populate()
        {
            string query = search.Text ?? string.Empty;
            var rows = new List<Row>();
            // GroupBy keeps first-appearance order, so sections and items show in the caller's
            // order; section names compare case-sensitively.
            foreach (IGrouping<string, PaletteItem> section in items.GroupBy(item => item.Section, StringComparer.Ordinal))
            {
                // An empty query matches every item, so a blank box lists everything.
                PaletteItem[] matches = section.Where(item => Searchable(item).Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (matches.Length == 0) continue;
                // A heading row goes in only for a section with at least one match, so no empty
                // heading appears.
                rows.Add(new Row(section.Key, null));
                rows.AddRange(matches.Select(item => new Row(section.Key, item)));
            }

            list.ItemsSource = rows;
            // Selects the first real item, never a heading; null when nothing matches.
            list.SelectedItem = rows.FirstOrDefault(row => row.Item is not null);
            empty.IsVisible = rows.Count == 0;
            list.IsVisible = rows.Count > 0;
        }

        async Task Choose()
        {
            // Headings and an empty selection do nothing, so Enter or a tap on a heading is
            // ignored.
            if (list.SelectedItem is not Row { Item: { } chosen }) return;
            // Marking the sheet answered before closing means the close is not treated as a
            // dismissal.
            sheet!.Answered();
            sheet.Close();
            // The closed callback runs before the chosen action, so the caller restores its state
            // first.
            await closed();
            await chosen.Act();
        }

        search.TextChanged += (_, _) => Populate();
        search.KeyDown += (_, args) =>
        {
            if (args.Key is Key.Down or Key.Up)
            {
                Move(list, args.Key == Key.Down ? +1 : -1);
                args.Handled = true;
            }
            else if (args.Key == Key.Enter)
            {
                _ = Choose();
                args.Handled = true;
            }
        };
        list.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Enter)
            {
                _ = Choose();
                args.Handled = true;
            }
        };
        list.SelectionChanged += (_, _) =>
        {
            // A heading that gets selected by click or list navigation passes the selection on to
            // the next item below.
            if (list.SelectedItem is Row { Item: null }) Move(list, +1);
        };
        list.Tapped += (_, args) =>
        {
            // A tap on a heading is ignored, even though the selection has moved past it.
            if ((args.Source as Control)?.DataContext is Row { Item: null }) return;
            _ = Choose();
        };

        Populate();
        sheet.Show();
        // Focus is deferred until the box is in the visual tree; focusing earlier would have no
        // effect.
        search.AttachedToVisualTree += (_, _) => search.Focus();
        return sheet;
    }

    /// <summary>
    /// Label and detail are searched as one string, so a query may span both, e.g. "Open rec"
    /// against "Open" plus "recent".
    /// </summary>
    private static string Searchable(PaletteItem item) => item.Detail.Length == 0 ? item.Label : $"{item.Label} {item.Detail}";

    /// <summary>Move to the next selectable row, skipping section headings.</summary>
    private static void Move(ListBox list, int step)
    {
        if (list.ItemsSource is not IList<Row> rows || rows.Count == 0) return;
        int index = list.SelectedIndex;
        // The guard caps the walk at one lap, so a list of only headings cannot loop forever.
        for (int guard = 0; guard < rows.Count; guard++)
        {
            // Adding Count before the modulo keeps the index non-negative: from -1 stepping +1
            // gives 0, from 0 stepping -1 gives Count-1.
            index = (index + step + rows.Count) % rows.Count;
            if (rows[index].Item is null) continue;
            list.SelectedIndex = index;
            list.ScrollIntoView(index);
            return;
        }
    }

    private static Control RowView(Row row)
    {
        if (row.Item is null)
        {
            // A centred heading the way the palette centres each group (design 7.15) -- not a
            // left list header, which is what reads as a table rather than a command list.
            var heading = new TextBlock { Text = row.Section };
            heading.Classes.Add("palette-heading");
            return heading;
        }

        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var label = new TextBlock { Text = row.Item.Label };
        label.Classes.Add("palette-label");
        stack.Children.Add(label);
        if (row.Item.Detail.Length > 0)
        {
            var detail = new TextBlock { Text = row.Item.Detail };
            detail.Classes.Add("palette-detail");
            stack.Children.Add(detail);
        }
        return stack;
    }
}
