using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// The copy commands of a row's context menu: "Copy" takes the row's visible text, and each named
/// extra copies what its function returns when clicked (nothing when it returns null or empty).
/// </summary>
public static class RowCopy
{
    public static ContextMenu Menu(Control row, params (string Label, Func<Task<string?>> Text)[] extras)
    {
        ArgumentNullException.ThrowIfNull(row);
        var menu = new ContextMenu();
        Add(menu, row, extras);
        return menu;
    }

    public static void Add(ContextMenu menu, Control row, params (string Label, Func<Task<string?>> Text)[] extras)
    {
        ArgumentNullException.ThrowIfNull(menu);
        ArgumentNullException.ThrowIfNull(row);
        var items = new List<MenuItem> { Item(row, "Copy", () => Task.FromResult<string?>(TextOf(row))) };
        items.AddRange(extras.Select(extra => Item(row, extra.Label, extra.Text)));
        if (menu.Items.Count > 0)
            menu.Items.Add(new Separator());
        foreach (var item in items)
            menu.Items.Add(item);
    }

    /// <summary>The visible text of the control's text blocks and text boxes, one per line.</summary>
    public static string TextOf(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        var texts = new List<string>();
        Collect(control, texts);
        return string.Join("\n", texts);
    }

    private static MenuItem Item(Control row, string label, Func<Task<string?>> text)
    {
        var item = new MenuItem { Header = label };
        item.Click += async (_, _) =>
        {
            if (await text() is { Length: > 0 } copied)
                await TextCopy.RequestAsync(row, copied);
        };
        return item;
    }

    private static void Collect(Avalonia.Visual visual, List<string> texts)
    {
        if (!visual.IsVisible)
            return;
        switch (visual)
        {
            case TextBlock block when (block.Inlines?.Text ?? block.Text) is { Length: > 0 } text:
                texts.Add(text);
                return;
            case TextBox { PasswordChar: default(char), Text: { Length: > 0 } text }:
                texts.Add(text);
                return;
        }
        foreach (var child in visual.GetVisualChildren())
            Collect(child, texts);
    }
}
