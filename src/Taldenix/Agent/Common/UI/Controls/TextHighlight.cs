using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// The selection decoration a <see cref="TextSelectionScope"/> draws under its selected block's
/// text. Attaches itself to the block on demand and clears when the selection is empty.
/// </summary>
internal sealed class TextHighlight : Control
{
    /// <summary>
    /// Fallback selection fill when the block cannot resolve the theme's translucent accent
    /// wash.
    /// </summary>
    private static readonly IBrush Fallback =
        new SolidColorBrush(Colors.DodgerBlue, 0.4);

    /// <summary>The block whose text the highlight decorates.</summary>
    private readonly TextBlock _block;

    private TextHighlight(TextBlock block)
    {
        _block = block;
        // The adorner sits over the text, so it must let clicks and drags fall through to the
        // block beneath.
        IsHitTestVisible = false;
    }

    /// <summary>The decorated block's selection start, in text positions.</summary>
    public int Start { get; private set; }

    /// <summary>The decorated block's selection end (exclusive), in text positions.</summary>
    public int End { get; private set; }

    /// <summary>
    /// Shows (or clears, when <paramref name="end"/> is not past <paramref name="start"/>) the
    /// selection decoration for <paramref name="block"/>, attaching it as the block's adorner
    /// the first time.
    /// </summary>
    public static void Show(TextBlock block, int start, int end)
    {
        // An empty or inverted range, such as start 5 and end 5, removes the adorner instead of
        // keeping an invisible one attached.
        var existing = AdornerLayer.GetAdorner(block) as TextHighlight;
        if (end <= start)
        {
            if (existing != null)
                AdornerLayer.SetAdorner(block, null);
            return;
        }

        if (existing == null)
        {
            existing = new TextHighlight(block);
            AdornerLayer.SetAdorner(block, existing);
        }
        // An unchanged range skips the repaint, so repeated calls during a drag with the same
        // bounds cost nothing.
        if (existing.Start == start && existing.End == end)
            return;
        existing.Start = start;
        existing.End = end;
        existing.InvalidateVisual();
    }

    /// <summary>The selection fill: the theme's translucent accent wash, falling back to a
    /// plain translucent blue when the resource cannot be resolved.</summary>
    public IBrush Brush =>
        _block.TryFindResource("color-primary.brush.40", _block.ActualThemeVariant, out var wash) &&
        wash is IBrush brush
            ? brush
            : Fallback;

    public override void Render(DrawingContext context)
    {
        var brush = Brush;
        var padding = _block.Padding;
        // Hit-test rectangles are relative to the text layout, which starts inside the block's
        // padding, so each one is shifted by the padding to line up with the glyphs.
        foreach (var rect in _block.TextLayout.HitTestTextRange(Start, End - Start))
            context.FillRectangle(
                brush,
                rect.Translate(new Vector(padding.Left, padding.Top)));
    }
}
