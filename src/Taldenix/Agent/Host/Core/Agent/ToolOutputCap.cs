using System.Linq;
using System.Text.Json;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

internal static class ToolOutputCap
{
    /// <summary>
    /// Example: 32,000 context tokens give 32,000 × 4 × 15 / 100 = 19,200 characters, unless the
    /// setting is lower.
    /// </summary>
    private const long CharsPerToken = 4;
    private const long WindowPercent = 15;

    /// <summary>
    /// The character ceiling for a tool result in a model with
    /// <paramref name="contextTokens"/> of context; the setting itself when
    /// the window size is unknown.
    /// </summary>
    internal static int Limit(int setting, long? contextTokens) =>
        contextTokens is > 0
            ? (int)Math.Max(
                1,
                Math.Min(setting, contextTokens.Value * CharsPerToken * WindowPercent / 100))
            : setting;

    /// <summary>
    /// Applies this session's ceiling and marker to a completed call, while
    /// keeping the audience of its text and its other content.
    /// </summary>
    internal static AgentToolResult Apply(AgentToolResult result, int limit, ToolOutputKeep keep, Guid? storedId)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        // Only text content counts toward the limit; other content is kept unchanged after the
        // shortened text.
        var text = ToolResultText.Of(result);
        if (text.Length <= limit)
        {
            return result;
        }

        // All text parts are merged into one, so it is shown to every audience any of them had.
        var audience = result.Content.OfType<ToolTextContent>()
            .Aggregate(ToolContentAudience.None, (all, part) => all | part.Audience);
        return result with
        {
            Content =
            [
                new ToolTextContent(Cut(text, limit, keep, storedId)) { Audience = audience },
                .. result.Content.Where(part => part is not ToolTextContent)
            ]
        };
    }

    /// <summary>
    /// The kept regions are joined by a marker naming the removed rest, and
    /// where to read it when the whole output is stored.
    /// </summary>
    internal static string Cut(string text, int limit, ToolOutputKeep keep, Guid? storedId) =>
        CutText(
            text,
            limit,
            keep,
            (removed, offset) => Marker(removed, text.Length, offset, storedId));

    internal static string CutText(
        string text,
        int limit,
        ToolOutputKeep keep,
        Func<int, int, string> marker)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(marker);
        if (text.Length <= limit)
        {
            return text;
        }

        // Start keeps the first limit characters, End the last limit, and otherwise half is kept
        // from each side.
        var head = keep == ToolOutputKeep.Start ? limit
            : keep == ToolOutputKeep.End ? 0
            : limit / 2;
        var start = Cut(text, head);
        // The tail takes what the head left, so the kept text totals the limit before the marker
        // is added, give or take one surrogate adjustment.
        var end = Cut(text, text.Length - (limit - start));
        // Empty pieces are dropped so keeping only the start or end leaves no blank line.
        return string.Join("\n", new[]
        {
            text[..start],
            marker(end - start, start),
            text[end..]
        }.Where(piece => piece.Length > 0));
    }

    /// <summary>
    /// The offset passed is where the removed span starts in the original text, so a reader can
    /// resume there.
    /// </summary>
    private static string Marker(int removed, int total, int offset, Guid? storedId) =>
        storedId is { } id
            ? $"[{removed} of {total} characters removed. Call tool_output with resultId "
              + $"\"{id}\" and characterOffset {offset} to read the rest.]"
            : $"[{removed} of {total} characters removed.]";

    /// <summary>
    /// Moving back off a low surrogate keeps a surrogate pair on one side of a cut.
    /// </summary>
    private static int Cut(string text, int index) =>
        index > 0 && index < text.Length && char.IsLowSurrogate(text[index])
            ? index - 1
            : index;
}
