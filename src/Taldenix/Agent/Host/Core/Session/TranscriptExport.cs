/*
 * Renders a list of chat messages as one Markdown document, and builds a matching file name from a
 * title. ToMarkdown writes a title heading, then walks the messages in order and picks a layout by
 * each message's role string: fenced prompts, blockquoted notices, inline-code tool calls,
 * collapsible reasoning, and plain text for any other role. Fence and Code are helpers that keep
 * embedded backticks from breaking the Markdown. FileName is independent of ToMarkdown and only
 * shapes the title into a slug.
 */
using System.Text;

namespace Taldenix.Agent.Host.Core.Session;

/// Transcript rendered as Markdown, shaped like the source documents: user
/// prompts, assistant text, and tool calls in the call-site spelling.
public static class TranscriptExport
{
    public static string ToMarkdown(string title,
        IReadOnlyList<ChatMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        var builder = new StringBuilder();
        // A null, empty or whitespace title falls back to the heading "Session".
        builder.Append("# ").AppendLine(string.IsNullOrWhiteSpace(title)
            ? "Session"
            : title).AppendLine();
        // Messages with empty text are skipped entirely, even if they carry a tool call or
        // provenance.
        foreach (var message in messages.Where(message => message.Text.Length > 0))
        {
            switch (message.Role)
            {
                case "user":
                    builder.AppendLine("## Prompt").AppendLine();
                    // Provenance is read twice: the preparation note goes above the prompt, and
                    // the original bundle goes in a collapsible block below it.
                    if (message.Provenance is { } provenance)
                    {
                        builder.Append("Prepared by ")
                            .Append(Code(provenance.Feature))
                            .Append(" from ")
                            .Append(Code(provenance.Source)).Append(' ')
                            .Append(Code(provenance.AssetName))
                            .Append(" at catalog revision ")
                            .Append(Code(provenance.CatalogRevision)).AppendLine(".")
                            .AppendLine();
                        foreach (var diagnostic in provenance.Diagnostics)
                        {
                            builder.Append("- ").Append(diagnostic.Severity)
                                .Append(": ").AppendLine(diagnostic.Message);
                        }

                        // The blank line ends the diagnostics list, and is only needed when at
                        // least one item was written.
                        if (provenance.Diagnostics.Count > 0)
                        {
                            builder.AppendLine();
                        }
                    }

                    builder.AppendLine("```").AppendLine(message.Text)
                        .AppendLine("```").AppendLine();
                    if (message.Provenance is { } details)
                    {
                        builder.AppendLine("<details><summary>Original source</summary>")
                            .AppendLine();
                        var original = details.OriginalBundle.GetRawText();
                        // The fence is always longer than any backtick run in the JSON, so the
                        // JSON cannot close its own block.
                        var fence = Fence(original);
                        builder.Append(fence).AppendLine("json").AppendLine(original)
                            .AppendLine(fence).AppendLine().AppendLine("</details>")
                            .AppendLine();
                    }
                    break;
                case "notice":
                    // Every line gets the "> " prefix, so a multi-line notice stays in one
                    // blockquote.
                    builder.AppendLine("> " +
                        message.Text.ReplaceLineEndings("\n> ")).AppendLine();
                    break;
                case "tool-call":
                    // A stored call is preferred, and parsing the text is the fallback. If both
                    // are null the span reads just "tool". Trim drops the trailing space when the
                    // main argument is empty. Backticks become apostrophes so the span stays
                    // intact.
                    var call = message.Call ?? ChatToolCall.FromText(message.Text);
                    builder.AppendLine("`" +
                        (call is null
                            ? "tool"
                            : $"{call.Name} {call.MainArgument()}".Trim())
                            .Replace("`", "'") + "`").AppendLine();
                    break;
                case "compaction":
                    // The compaction text is flattened onto one line after the italic marker.
                    builder.Append("_Context compacted._ ").AppendLine(
                        message.Text.ReplaceLineEndings(" ")).AppendLine();
                    break;
                case "reasoning":
                    builder.AppendLine("<details><summary>Reasoning</summary>")
                        .AppendLine().AppendLine(message.Text).AppendLine()
                        .AppendLine("</details>").AppendLine();
                    break;
                default:
                    builder.AppendLine(message.Text).AppendLine();
                    break;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// For example, text with no backticks gives three backticks, and text containing a run of five
    /// gives six.
    /// </summary>
    private static string Fence(string text)
    {
        var longest = 0;
        var current = 0;
        foreach (var character in text)
        {
            // The count resets on any other character, so only consecutive backticks count toward
            // a run.
            current = character == '`' ? current + 1 : 0;
            longest = Math.Max(longest, current);
        }

        return new string('`', Math.Max(3, longest + 1));
    }

    private static string Code(string value) =>
        "`" + value.Replace("`", "'", StringComparison.Ordinal) + "`";

    /// <summary>
    /// For example, "My Report: v2!" becomes "My-Report--v2-", then "My-Report--v2" after trimming,
    /// then "My-Report-v2.md". Any non-letter or non-digit becomes a hyphen.
    /// </summary>
    public static string FileName(string title)
    {
        var folded = (title ?? string.Empty).Trim();
        var slug = new StringBuilder();
        foreach (var character in folded)
        {
            slug.Append(char.IsLetterOrDigit(character) ? character : '-');
        }

        var text = slug.ToString().Trim('-');
        // The loop repeats because a single Replace pass turns "---" into "--".
        while (text.Contains("--", StringComparison.Ordinal))
        {
            text = text.Replace("--", "-", StringComparison.Ordinal);
        }

        if (text.Length == 0)
        {
            text = "session";
        }
        // The slug is cut to 60 characters, and trimmed again in case the cut lands on a hyphen.
        return (text.Length > 60 ? text[..60].TrimEnd('-') : text) + ".md";
    }
}
