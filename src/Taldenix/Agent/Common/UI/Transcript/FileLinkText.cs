using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Taldenix.Common.Markdown;

namespace Taldenix.Agent.Common.UI.Transcript;

/// <summary>
/// A line of plain text whose file references, as the workspace's link source finds them, are
/// underlined and open on click. With no link source the text stays plain.
/// </summary>
internal sealed class FileLinkText : TextBlock
{
    private readonly IMarkdownLinkSource? links;
    private readonly Func<string, Control, Task> open;
    private IReadOnlyList<MarkdownLinkSpan> spans = [];
    private string value = string.Empty;

    public FileLinkText(IMarkdownLinkSource? links, Func<string, Control, Task> open)
    {
        this.links = links;
        this.open = open ?? throw new ArgumentNullException(nameof(open));
        PointerPressed += Pressed;
        if (links is not null)
        {
            // Spans go stale when the workspace's files change, so the text is laid out again.
            EventHandler changed = (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(Layout);
            AttachedToVisualTree += (_, _) => links.Changed += changed;
            DetachedFromVisualTree += (_, _) => links.Changed -= changed;
        }
    }

    public string Value
    {
        get => value;
        set
        {
            if (this.value == (value ?? string.Empty))
                return;
            this.value = value ?? string.Empty;
            Layout();
        }
    }

    private void Layout()
    {
        spans = links?.Find(value).Where(span => span.Start >= 0 && span.Start + span.Length <= value.Length).OrderBy(span => span.Start).ToArray() ?? [];
        if (spans.Count == 0)
        {
            Inlines = null;
            Text = value;
            return;
        }
        var inlines = new InlineCollection();
        int at = 0;
        foreach (var span in spans)
        {
            if (span.Start < at)
                continue;
            if (span.Start > at)
                inlines.Add(new Run(value[at..span.Start]));
            inlines.Add(new Run(value.Substring(span.Start, span.Length)) { TextDecorations = Avalonia.Media.TextDecorations.Underline });
            at = span.Start + span.Length;
        }
        if (at < value.Length)
            inlines.Add(new Run(value[at..]));
        Inlines = inlines;
    }

    private void Pressed(object? sender, PointerPressedEventArgs e)
    {
        if (spans.Count == 0 || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        var point = e.GetPosition(this);
        var hit = TextLayout.HitTestPoint(new Avalonia.Point(point.X - Padding.Left, point.Y - Padding.Top));
        if (!hit.IsInside)
            return;
        int position = hit.TextPosition;
        if (spans.FirstOrDefault(span => position >= span.Start && position < span.Start + span.Length) is { } link)
        {
            e.Handled = true;
            _ = open(link.Target, this);
        }
    }
}
