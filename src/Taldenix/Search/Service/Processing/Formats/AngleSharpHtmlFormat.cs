using System.Text;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Taldenix.Search.Contracts;
using Taldenix.Search.Platform;

namespace Taldenix.Search.Service.Processing.Formats;

/// <summary>
/// Reads the words of an HTML page and nothing else: markup, scripts and
/// styles contribute no text. Whitespace is collapsed, and block level
/// elements break lines.
/// </summary>
internal sealed class AngleSharpHtmlFormat : IDocumentFormat
{
    public bool Reads(string mediaType) => mediaType == "text/html";

    public async Task<ExtractedText> ExtractAsync(Stream input, string mediaType, CancellationToken cancellationToken = default)
    {
        using var document = await new HtmlParser().ParseDocumentAsync(input, cancellationToken).ConfigureAwait(false);
        var text = new StringBuilder();
        var work = new Stack<(INode node, bool exit, bool preserved)>();
        // An explicit stack instead of recursion keeps deeply nested pages from overflowing the
        // call stack.
        work.Push((document, false, false));
        while (work.TryPop(out var step))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (step.node is IElement element)
            {
                // Scripts and stylesheets contribute no words.
                if (element.LocalName is "script" or "style") continue;
                // A block element ends the line it closes on the way out, and
                // starts one on the way in: it closes the previous sentence.
                if (element.LocalName is "address" or "article" or "aside" or "blockquote" or "br" or "caption" or "dd" or "div" or
                    "dl" or "dt" or "fieldset" or "figcaption" or "figure" or "footer" or "form" or "h1" or "h2" or "h3" or "h4" or
                    "h5" or "h6" or "header" or "hr" or "li" or "main" or "nav" or "ol" or "p" or "pre" or "section" or "table" or
                    "td" or "th" or "title" or "tr" or "ul")
                    BreakLine(ref text);
                // Each element is visited twice, on entry and on exit, so a block break happens
                // both before and after its content.
                if (!step.exit)
                {
                    work.Push((element, true, step.preserved));
                    // Inside pre or textarea whitespace is kept exactly, and this carries down to
                    // all descendants.
                    var preserved = step.preserved || element.LocalName is "pre" or "textarea";
                    // Children are pushed in reverse so they pop in document order.
                    for (int i = element.ChildNodes.Length - 1; i >= 0; i--) work.Push((element.ChildNodes[i], false, preserved));
                }
            }
            else if (step.node is IText textNode)
            {
                foreach (var character in textNode.Data)
                {
                    if (step.preserved || !char.IsWhiteSpace(character)) text.Append(character);
                    else if (text.Length != 0 && text[^1] is not (' ' or '\n')) text.Append(' ');
                }
            }
            else for (int i = step.node.ChildNodes.Length - 1; i >= 0; i--) work.Push((step.node.ChildNodes[i], false, step.preserved));
        }
        // Trim drops the trailing newline or space left by the last block.
        var value = text.ToString().Trim();
        // A single region covers the whole text, measured in UTF-8 bytes to match the chunker.
        return new ExtractedText(MatchKind.VisibleWords, value, [new TextRegion(0, Encoding.UTF8.GetByteCount(value), MatchKind.VisibleWords, new SourceLocation())]);
    }

    /// <summary>
    /// Drops trailing spaces before the break and never adds a second newline or one at the start.
    /// </summary>
    static void BreakLine(ref StringBuilder text)
    {
        while (text.Length != 0 && text[^1] == ' ') text.Length--;
        if (text.Length != 0 && text[^1] != '\n') text.Append('\n');
    }
}
