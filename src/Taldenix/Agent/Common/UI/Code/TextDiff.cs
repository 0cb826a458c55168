/*
 * Compares two line lists and groups the differences into unified-diff style hunks. Equal leading
 * and trailing runs are trimmed first, the differing middle is aligned with a
 * longest-common-subsequence table, and the resulting run of context, added and removed lines is
 * cut into hunks with up to three context lines on each side. Line numbers are assigned as lines
 * are appended, so lines must be appended in document order.
 */
using System.Diagnostics.CodeAnalysis;

namespace Taldenix.Agent.Common.UI.Code;

public static class TextDiff
{
    /// <summary>
    /// Caps the size of the LCS table for the differing middle; with 2000 differing lines on each
    /// side, 2001 × 2001 = 4,004,001 cells exceeds it.
    /// </summary>
    private const long MaximumCells = 4_000_000;

    public static IReadOnlyList<DiffHunk> Compute(
        IReadOnlyList<TextLine> before,
        IReadOnlyList<TextLine> after,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        // Counts equal lines at the start; these never enter the LCS table.
        var leading = 0;
        while (leading < before.Count && leading < after.Count &&
               before[leading] == after[leading])
        {
            cancellationToken.ThrowIfCancellationRequested();
            leading++;
        }

        var trailing = 0;
        // Bounding by Count - leading keeps the trailing run from overlapping the leading run,
        // e.g. before [A, A] and after [A] give leading 1 and trailing 0.
        while (trailing < before.Count - leading &&
               trailing < after.Count - leading &&
                before[before.Count - trailing - 1] ==
                after[after.Count - trailing - 1])
        {
            cancellationToken.ThrowIfCancellationRequested();
            trailing++;
        }

        var beforeWidth = before.Count - leading - trailing;
        var afterWidth = after.Count - leading - trailing;
        if (beforeWidth == 0 && afterWidth == 0)
        {
            return [];
        }
        // The limit applies only when both sides are non-empty, since pure insertions or deletions
        // need no table.
        if ((long)(beforeWidth + 1) * (afterWidth + 1) > MaximumCells &&
            beforeWidth > 0 && afterWidth > 0)
        {
            throw new IOException(
                "Comparison exceeds the text-diff work limit.");
        }

        var edits = new List<DiffLine>();
        // Next one-based line numbers on each side start after the leading run, because only its
        // last three lines are emitted and those are numbered directly below.
        var oldPosition = leading + 1;
        var newPosition = leading + 1;
        for (var index = Math.Max(0, leading - 3); index < leading; index++)
        {
            edits.Add(new DiffLine(
                DiffLineKind.Context,
                before[index].Text,
                before[index].Ending,
                index + 1,
                index + 1));
        }

        if (beforeWidth == 0)
        {
            for (var offset = 0; offset < afterWidth; offset++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Add(DiffLineKind.Add, after[leading + offset]);
            }
        }
        else if (afterWidth == 0)
        {
            for (var offset = 0; offset < beforeWidth; offset++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Add(DiffLineKind.Remove, before[leading + offset]);
            }
        }
        else
        {
            // work[r, c] holds the LCS length of the suffixes starting at row r and column c; the
            // extra last row and column stay zero as the base case.
            var work = new int[beforeWidth + 1, afterWidth + 1];
            for (var row = beforeWidth - 1; row >= 0; row--)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (var column = afterWidth - 1; column >= 0; column--)
                {
                    work[row, column] = before[leading + row] ==
                        after[leading + column]
                        ? work[row + 1, column + 1] + 1
                        : Math.Max(work[row + 1, column], work[row, column + 1]);
                }
            }

            var oldOffset = 0;
            var newOffset = 0;
            while (oldOffset < beforeWidth || newOffset < afterWidth)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (oldOffset < beforeWidth && newOffset < afterWidth &&
                    before[leading + oldOffset] ==
                    after[leading + newOffset])
                {
                    Add(DiffLineKind.Context,
                        before[leading + oldOffset++]);
                    newOffset++;
                    continue;
                }
                // On a tie the removal is taken first, so in a replaced run removals come before
                // additions.
                if (oldOffset < beforeWidth && (newOffset == afterWidth ||
                    work[oldOffset + 1, newOffset] >=
                    work[oldOffset, newOffset + 1]))
                {
                    Add(DiffLineKind.Remove,
                        before[leading + oldOffset++]);
                    continue;
                }
                Add(DiffLineKind.Add, after[leading + newOffset++]);
            }
        }

        // Only up to three trailing equal lines are emitted as context; Add numbers them from the
        // positions left after the middle.
        for (var index = 0; index < Math.Min(3, trailing); index++)
        {
            Add(DiffLineKind.Context,
                before[before.Count - trailing + index]);
        }

        var hunks = new List<DiffHunk>();
        var start = 0;
        while (start < edits.Count)
        {
            // Each pass finds the next changed line and extends the hunk over later changes while
            // the gap is at most seven edits, e.g. changes at edits 5 and 12 share a hunk, while 5
            // and 13 start a new one.
            var changed = edits.FindIndex(
                start, line => line.Kind != DiffLineKind.Context);
            if (changed < 0)
            {
                break;
            }
            var end = changed + 1;
            var lastChanged = changed;
            while (end < edits.Count)
            {
                if (edits[end].Kind == DiffLineKind.Context)
                {
                    end++;
                    continue;
                }
                if (end - lastChanged > 7)
                {
                    break;
                }
                lastChanged = end;
                end++;
            }

            // Clamping to start keeps the leading context from reaching back into the previous
            // hunk.
            var hunkStart = Math.Max(start, changed - 3);
            var hunkEnd = Math.Min(edits.Count, lastChanged + 4);
            var lines = edits.GetRange(hunkStart, hunkEnd - hunkStart)
                .ToArray();
            // When the hunk has no line on the old side, its start is one past the last old line
            // before it, or leading + 1 for the first hunk.
            var oldStart = lines.FirstOrDefault(line => line.OldLine != null)?
                .OldLine ?? (hunkStart == 0 ? leading + 1 :
                    edits.Take(hunkStart).LastOrDefault(
                    line => line.OldLine != null)?.OldLine + 1 ?? 1);
            var newStart = lines.FirstOrDefault(line => line.NewLine != null)?
                .NewLine ?? (hunkStart == 0 ? leading + 1 :
                    edits.Take(hunkStart).LastOrDefault(
                    line => line.NewLine != null)?.NewLine + 1 ?? 1);
            // The old count covers context and removals; the new count covers context and
            // additions.
            hunks.Add(new DiffHunk(
                oldStart,
                lines.Count(line => line.Kind != DiffLineKind.Add),
                newStart,
                lines.Count(line => line.Kind != DiffLineKind.Remove),
                Array.AsReadOnly(lines)));
            start = hunkEnd;
        }
        return hunks.AsReadOnly();

        // Assigns the next number on each side the line belongs to and advances only those
        // counters, so calls must follow document order.
        void Add(DiffLineKind kind, TextLine line) =>
            edits.Add(new DiffLine(
                kind,
                line.Text,
                line.Ending,
                kind == DiffLineKind.Add ? null : oldPosition++,
                kind == DiffLineKind.Remove ? null : newPosition++));
    }
}
