using System;
using System.Text;
using Avalonia.Controls;
using LiveMarkdown.Avalonia;
using Taldenix.Common.Markdown;

namespace Taldenix.Agent.Common.UI.Markdown;

/// <summary>
/// Renders Markdown text. Spans that the <see cref="LinkSource"/> recognizes become links, and a
/// clicked link raises <see cref="LinkActivated"/> with its target.
/// </summary>
public sealed class MarkdownViewer : UserControl
{
    private readonly MarkdownRenderer renderer = new();
    private readonly ObservableStringBuilder builder = new();
    private IMarkdownLinkSource? linkSource;
    private string? text;

    public MarkdownViewer()
    {
        renderer.MarkdownBuilder = builder;
        renderer.LinkClick += (_, args) =>
        {
            if (args.HRef is { } target) LinkActivated?.Invoke(this, new MarkdownLinkEventArgs(target.OriginalString));
        };
        Content = renderer;
    }

    /// <summary>Raised when the user clicks a link.</summary>
    public event EventHandler<MarkdownLinkEventArgs>? LinkActivated;

    public string? Text
    {
        get => text;
        set
        {
            if (text == value) return;
            var previous = text;
            text = value;
            // While streaming, text that only grows is appended, so the renderer updates in place.
            if (Streaming && linkSource is null && previous is not null && value is not null && value.StartsWith(previous, StringComparison.Ordinal))
                builder.Append(value[previous.Length..]);
            else Render();
        }
    }

    /// <summary>True while the text is still arriving.</summary>
    public bool Streaming { get; set; }

    public IMarkdownLinkSource? LinkSource
    {
        get => linkSource;
        set
        {
            if (linkSource is not null) linkSource.Changed -= OnLinksChanged;
            linkSource = value;
            if (linkSource is not null) linkSource.Changed += OnLinksChanged;
            Render();
        }
    }

    private void OnLinksChanged(object? sender, EventArgs e) => Avalonia.Threading.Dispatcher.UIThread.Post(Render);

    private void Render()
    {
        builder.Clear();
        builder.Append(Linked(text ?? string.Empty));
    }

    /// <summary>The text with each recognized span written as a Markdown link to its target.</summary>
    private string Linked(string value)
    {
        if (linkSource is null || value.Length == 0) return value;
        var output = new StringBuilder();
        var at = 0;
        foreach (var span in linkSource.Find(value))
        {
            if (span.Start < at || span.Start + span.Length > value.Length) continue;
            output.Append(value, at, span.Start - at)
                .Append('[').Append(value, span.Start, span.Length).Append("](<").Append(span.Target).Append(">)");
            at = span.Start + span.Length;
        }
        return output.Append(value, at, value.Length - at).ToString();
    }
}
