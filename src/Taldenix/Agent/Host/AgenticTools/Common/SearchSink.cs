/*
 * Receives lines one at a time from a forward read and counts every match. It collects matches
 * from the collectFrom-th onward (zero-based), each with up to contextLines lines before and after
 * it. Collected matches wait in a list until their after-context is full, while a queue keeps the
 * latest lines as before-context for the next hit. A running estimate of the rendered byte size is
 * checked against room to decide when to stop collecting.
 */
using System.Text;

namespace Taldenix.Agent.Host.AgenticTools.Common;

// Collects matches with their context lines from one forward read. The time
// limit is checked per line.
internal sealed class SearchSink : ILineSink
{
    private readonly Func<string, bool> isMatch;
    private readonly int contextLines;
    private readonly long collectFrom;
    private readonly long room;
    private readonly int headingBytes;
    private readonly TimeProvider time;
    private readonly long started;
    private readonly Queue<SearchLine> before = new();
    private readonly List<SearchMatch> waiting = [];
    private long keptBytes;
    private int over;
    private bool keeping = true;

    public SearchSink(Func<string, bool> isMatch, int contextLines, long collectFrom, long room, int headingBytes, TimeProvider time)
    {
        this.isMatch = isMatch;
        this.contextLines = contextLines;
        this.collectFrom = collectFrom;
        this.room = room;
        this.headingBytes = headingBytes;
        this.time = time;
        started = time.GetTimestamp();
    }

    public List<SearchMatch> Collected { get; } = [];

    public long Matches { get; private set; }

    public bool TimedOut { get; private set; }

    /// <summary>
    /// Every line is requested in full; Line shortens long lines itself through LongLines.Cut.
    /// </summary>
    public int Wanted(long number) => int.MaxValue;

    public bool Line(long number, string text, long length)
    {
        // Returning false ends the read, and TimedOut lets the caller tell a timeout apart from a
        // normal end.
        if (time.GetElapsedTime(started) >= FileSearch.FileTime)
        {
            TimedOut = true;
            return false;
        }

        var (kept, truncated) = LongLines.Cut(text, length);
        var line = new SearchLine(number, kept, truncated);
        // This runs before the match check, so a matching line also becomes after-context for
        // earlier hits still waiting. Walking backward keeps indices valid across RemoveAt, and
        // the +1 counts the newline.
        for (var index = waiting.Count - 1; index >= 0; index--)
        {
            waiting[index].After.Add(line);
            keptBytes += Encoding.UTF8.GetByteCount(line.Show('-')) + 1;
            if (waiting[index].After.Count == contextLines)
            {
                waiting.RemoveAt(index);
            }
        }

        if (isMatch(text))
        {
            var order = Matches++;
            // order is zero-based, so collectFrom 2 skips the first two matches but still counts
            // them.
            if (keeping && order >= collectFrom)
            {
                var match = new SearchMatch(line, [.. before]);
                // The heading's bytes are added only once, with the first collected match.
                keptBytes += Encoding.UTF8.GetByteCount(match.Unit(null)) + (Collected.Count == 0 ? headingBytes : 0);
                Collected.Add(match);
                if (contextLines > 0)
                {
                    waiting.Add(match);
                }

                // over counts matches collected while the estimate exceeds room. With room 1000, a
                // hit that lifts the total to 1100 makes over 1; the next hit is still kept but
                // makes over 2.
                if (keptBytes > room)
                {
                    over++;
                }

                if (over >= 2)
                {
                    // Past the response room twice over: further matches are
                    // still counted but no longer collected.
                    keeping = false;
                }
            }
        }

        // With contextLines 0 nothing is queued, so every match gets an empty before list.
        if (contextLines > 0)
        {
            before.Enqueue(line);
            if (before.Count > contextLines)
            {
                before.Dequeue();
            }
        }

        return true;
    }
}
