using System.Collections.Generic;
using System.Linq;

namespace Taldenix.Agent.Common.UI.Transcript;

/// <summary>Pure transcript grouping: messages to logical rows. Answer rows are
/// client-only index markers the host does not send; they keep their place without
/// repeating the final text. The live reasoning placeholder is a synthetic reasoning
/// message. Non-answer activity between person-facing rows forms one scoped collapsible
/// group keyed by the first member's identity.</summary>
internal static class TranscriptLayout
{
    internal sealed record Row(object Key, TranscriptMessage? Message,
        List<TranscriptMessage>? Activity)
    {
        internal bool Live { get; init; }

        /// <summary>Transcript coordinate: host sequence when present, otherwise stable client row position.</summary>
        internal int Position { get; init; }
    }

    internal static IReadOnlyList<Row> Build(IReadOnlyList<TranscriptMessage> messages,
        string liveReasoning = "", bool busy = false, int offset = 0)
    {
        List<Row> rows = [];
        List<TranscriptMessage>? activity = null;

        IEnumerable<TranscriptMessage> source = liveReasoning.Length != 0
            ? messages.Append(new TranscriptMessage("reasoning", liveReasoning,
                null, null, null, false, null, [], [], null, null))
            : messages;
        // Starts one below the offset so the first unsequenced message lands on the offset. A
        // sequenced message resets the count, and later unsequenced ones continue from it.
        var position = offset - 1;
        foreach (var message in source)
        {
            position = message.Sequence ?? position + 1;
            // Answer markers are skipped but still use up a position, so rows after them keep
            // stable keys.
            if (message.Role == "answer")
                continue;
            // Empty text survives only as a person-facing message with previews. Empty activity is
            // dropped even when it has previews.
            if (message.Text.Length == 0 && (message.Previews.Count == 0 || IsActivity(message)))
                continue;
            if (!IsActivity(message))
            {
                // A person-facing row closes the open group, so later activity starts a new group.
                activity = null;
                rows.Add(new Row(("message", position), message, null) { Position = position });
                continue;
            }
            // A tool message whose every output part is for the person joins no group. It appears
            // only as the display row below.
            if (message.Role != "tool" || HasActivity(message))
            {
                if (activity == null)
                    rows.Add(new Row(("activity", position), null,
                        activity = []) { Position = position });
                activity.Add(message);
            }
            if (message.Outputs.Any(output => output.Parts.Any(part => part.ForPerson)))
                rows.Add(new Row(("display", position), message, null) { Position = position });
        }
        if (busy)
        {
            // The open group turns live only while no person-facing row has closed it. Otherwise
            // an empty live group is appended one position past the last.
            var liveIndex = activity == null ? -1 : rows.FindLastIndex(row => ReferenceEquals(row.Activity, activity));
            if (liveIndex < 0)
                rows.Add(new Row(("activity", position + 1), null, []) { Live = true, Position = position + 1 });
            else
                rows[liveIndex] = rows[liveIndex] with { Live = true };
        }
        return rows;
    }

    internal static bool IsActivity(TranscriptMessage message) =>
        message.Role is not "user" and not "assistant" and not "command";

    /// <summary>
    /// A tool message with no outputs, or with any empty output, counts as activity.
    /// </summary>
    internal static bool HasActivity(TranscriptMessage message) => message.Outputs.Count == 0
        || message.Outputs.Any(output => output.Parts.Count == 0 || output.Parts.Any(part => !part.ForPerson));
}
