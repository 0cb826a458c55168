using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// Mouse-driven selection across the text blocks under it: a drag from one block to another selects
/// everything between them in reading order, drawn by <see cref="TextHighlight"/>. One scope per
/// window holds a selection at a time (<see cref="TextSelection"/>); Copy and Select All work on it.
/// Blocks under an element whose <see cref="TextSelection.ModeProperty"/> is Skip are left out.
/// </summary>
public sealed class TextSelectionScope : Decorator, IEditCommandTarget
{
    private List<TextBlock> blocks = [];
    private (int Block, int Position)? anchor;
    private (int Block, int Position)? focus;
    private bool dragging;

    public TextSelectionScope()
    {
        AddHandler(PointerPressedEvent, Pressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerMovedEvent, Moved, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, Released, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>Raised whenever the selected range changes, including when it is cleared.</summary>
    public event EventHandler? SelectionChanged;

    public bool CanCopy => SelectedText.Length > 0;

    /// <summary>The selected text, blocks joined by line breaks; empty when nothing is selected.</summary>
    public string SelectedText
    {
        get
        {
            if (Range() is not var (start, end))
                return string.Empty;
            var parts = new List<string>();
            for (int index = start.Block; index <= end.Block && index < blocks.Count; index++)
            {
                string text = TextOf(blocks[index]);
                int from = index == start.Block ? Math.Min(start.Position, text.Length) : 0;
                int to = index == end.Block ? Math.Min(end.Position, text.Length) : text.Length;
                if (to > from)
                    parts.Add(text[from..to]);
            }
            return string.Join("\n", parts);
        }
    }

    public void Copy()
    {
        string text = SelectedText;
        if (text.Length > 0)
            _ = TextCopy.RequestAsync(this, text);
    }

    public void SelectAll()
    {
        blocks = Blocks();
        if (blocks.Count == 0)
            return;
        anchor = (0, 0);
        focus = (blocks.Count - 1, TextOf(blocks[^1]).Length);
        Claim();
        Show();
    }

    public void ClearSelection()
    {
        if (anchor is null && focus is null)
            return;
        anchor = focus = null;
        foreach (var block in blocks)
            TextHighlight.Show(block, 0, 0);
        // The blocks are let go with the selection, so a view taken out of the window (a closed
        // sheet, a retired plugin's panel) is not kept by the last press.
        blocks = [];
        if (TopLevel.GetTopLevel(this) is { } window)
            TextSelection.Release(window, this);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Whether some selected text lies inside <paramref name="visual"/>.</summary>
    public bool HasSelectionIn(Visual visual)
    {
        ArgumentNullException.ThrowIfNull(visual);
        if (Range() is not var (start, end))
            return false;
        for (int index = start.Block; index <= end.Block && index < blocks.Count; index++)
        {
            if (visual == blocks[index] || visual.IsVisualAncestorOf(blocks[index]))
                return true;
        }
        return false;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        if (e.Root is TopLevel window)
            TextSelection.Release(window, this);
        base.OnDetachedFromVisualTree(e);
    }

    private void Pressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        ClearSelection();
        blocks = Blocks();
        var hit = Hit(e);
        if (hit is null)
        {
            blocks = [];
            return;
        }
        anchor = focus = hit;
        dragging = true;
    }

    private void Released(object? sender, PointerReleasedEventArgs e)
    {
        dragging = false;
        // A press that selected nothing keeps no blocks.
        if (Range() is null)
        {
            anchor = focus = null;
            blocks = [];
        }
    }

    private void Moved(object? sender, PointerEventArgs e)
    {
        if (!dragging || anchor is null || Hit(e) is not { } hit || hit == focus)
            return;
        focus = hit;
        Claim();
        Show();
    }

    private void Claim()
    {
        if (TopLevel.GetTopLevel(this) is { } window)
            TextSelection.Take(window, this);
    }

    private void Show()
    {
        var range = Range();
        for (int index = 0; index < blocks.Count; index++)
        {
            if (range is var (start, end) && index >= start.Block && index <= end.Block)
            {
                int length = TextOf(blocks[index]).Length;
                TextHighlight.Show(blocks[index], index == start.Block ? start.Position : 0, index == end.Block ? end.Position : length);
            }
            else
            {
                TextHighlight.Show(blocks[index], 0, 0);
            }
        }
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private ((int Block, int Position) Start, (int Block, int Position) End)? Range()
    {
        if (anchor is not { } a || focus is not { } f || a == f)
            return null;
        return a.CompareTo(f) < 0 ? (a, f) : (f, a);
    }

    /// <summary>The block and text position under the pointer, or the nearest block edge.</summary>
    private (int Block, int Position)? Hit(PointerEventArgs e)
    {
        for (int index = 0; index < blocks.Count; index++)
        {
            var block = blocks[index];
            var point = e.GetPosition(block);
            if (point.Y < 0 || point.Y > block.Bounds.Height || point.X < 0 || point.X > block.Bounds.Width)
                continue;
            var result = block.TextLayout.HitTestPoint(new Point(point.X - block.Padding.Left, point.Y - block.Padding.Top));
            return (index, Math.Min(result.TextPosition + (result.IsTrailing ? 1 : 0), TextOf(block).Length));
        }
        return null;
    }

    private List<TextBlock> Blocks()
    {
        var found = new List<TextBlock>();
        if (Child is { } child)
            Collect(child, found);
        return found;
    }

    private static void Collect(Visual visual, List<TextBlock> found)
    {
        if (visual is AvaloniaObject element && TextSelection.GetMode(element) is TextSelectionMode.Skip or TextSelectionMode.Off or TextSelectionMode.Suppress)
            return;
        if (visual is TextBox || !visual.IsVisible)
            return;
        if (visual is TextBlock block)
            found.Add(block);
        foreach (var child in visual.GetVisualChildren())
            Collect(child, found);
    }

    private static string TextOf(TextBlock block) => block.Inlines is { Count: > 0 } inlines ? inlines.Text ?? string.Empty : block.Text ?? string.Empty;
}
