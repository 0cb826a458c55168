using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// One line in a read-only text view.
/// </summary>
/// <param name="Number">1-based line number.</param>
/// <param name="Text">The line text as it is shown.</param>
/// <param name="Truncated">True when <c>Text</c> is only a prefix.</param>
public sealed record ReadLine(long Number, string Text, bool Truncated)
{
    // `{number}\t{text}` as the line is shown.
    public string Unit { get; } = Number.ToString(CultureInfo.InvariantCulture) + "\t" + LongLines.Show(Text, Truncated);
}

/// <summary>
/// A contiguous read-only view: up to <c>limit</c> lines starting at
/// <c>offset</c>, also bounded by a byte budget.
/// </summary>
public sealed class LineRange
{
    private readonly int limit;
    private readonly int maxBytes;
    private long bytes;
    private int over;

    /// <param name="offset">1-based first line.</param>
    /// <param name="limit">Maximum number of lines in the view.</param>
    /// <param name="maxBytes">Byte budget for the collected lines.</param>
    public LineRange(long offset, int limit, int maxBytes)
    {
        this.limit = limit;
        this.maxBytes = maxBytes;
        Offset = offset;
        Lines = [];
        Collecting = true;
    }

    public long Offset { get; }

    public List<ReadLine> Lines { get; }

    /// <summary>
    /// False once the view is full, or once two lines have been added past
    /// the byte budget.
    /// </summary>
    public bool Collecting { get; private set; }

    /// <summary>True while this view still wants line <c>number</c>.</summary>
    public bool Wants(long number)
    {
        // Offset 5 with limit 3 wants exactly lines 5, 6 and 7.
        return Collecting && number >= Offset && number - Offset < limit;
    }

    /// <summary>Collects one line that this view wants.</summary>
    public void Add(ReadLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        Lines.Add(line);
        // Byte accounting by the line's own unit text.
        bytes += Encoding.UTF8.GetByteCount(line.Unit);
        if (bytes > maxBytes)
        {
            over++;
        }
        // Stop reading as soon as the answer is decided: past the over-byte
        // run, or once the view is full.
        if (over >= 2 || line.Number - Offset == limit - 1)
        {
            Collecting = false;
        }
    }

    /// <summary>
    /// Packs the collected lines into <paramref name="result"/> bounded by its
    /// budget, and fills in the page-shape fields.
    /// </summary>
    /// <returns>True when the page is full.</returns>
    public bool AddTo(ToolResultBuilder result, JsonObject data, long fileLines)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(data);
        var lines = new JsonArray();
        long? next = null;
        var full = result.PageFull;
        if (full)
        {
            // The whole page budget is already spent, so this view returns nothing and the caller
            // must re-read from its own start.
            next = Offset;
        }
        else
        {
            var last = Offset - 1;
            foreach (var line in Lines)
            {
                if (!result.TryAddUnit(line.Unit))
                {
                    // The first line that did not fit is where the next read starts, so no line is
                    // skipped or repeated.
                    next = line.Number;
                    full = true;
                    break;
                }
                lines.Add(new JsonObject
                {
                    ["number"] = line.Number,
                    ["text"] = line.Text,
                    ["truncated"] = line.Truncated,
                });
                last = line.Number;
            }
            // A view that stopped early, for example limit 3 from offset 5 in a 100-line file,
            // ends at line 7 and points to 8; reaching fileLines leaves next null, which reports
            // eof.
            if (!full && last < fileLines)
            {
                next = last + 1;
            }
        }
        data["lines"] = lines;
        data["nextLine"] = next;
        data["eof"] = !next.HasValue;
        if (next.HasValue)
        {
            var at = next.GetValueOrDefault();
            result.AddLine(string.Create(CultureInfo.InvariantCulture, $"More lines follow. Read again with offset {at}."));
        }
        else if (fileLines == 0)
        {
            // Zero lines and eof is not a read that found the end: an empty
            // file and a past-end offset deserve different words.
            result.AddLine("The file is empty.");
        }
        else if (lines.Count == 0)
        {
            // Offset is past the end here, so the reply names the line count instead of claiming
            // end of file.
            result.AddLine(string.Create(CultureInfo.InvariantCulture, $"The file has {fileLines} lines, so there is nothing at line {Offset}."));
        }
        else
        {
            result.AddLine("End of file.");
        }
        // True means the shared page budget ran out in this view or before it.
        return full;
    }
}

/// <summary>
/// An <see cref="ILineSink"/> that satisfies a set of <see cref="LineRange"/>s
/// from one forward pass.
/// </summary>
public sealed class RangeSink : ILineSink
{
    private readonly IReadOnlyList<LineRange> ranges;

    public RangeSink(IReadOnlyList<LineRange> ranges)
    {
        this.ranges = ranges;
    }

    public int Wanted(long number)
    {
        foreach (var range in ranges)
        {
            if (range.Wants(number))
            {
                // Any nonzero value marks the line as wanted; 0 lets the reader skip it.
                return 2000;
            }
        }
        return 0;
    }

    public bool Line(long number, string? text, long length)
    {
        // A null text adds nothing to any view, but returning true keeps the pass going.
        if (text is null)
        {
            return true;
        }
        var (shown, truncated) = LongLines.Cut(text, length);
        var line = new ReadLine(number, shown, truncated);
        foreach (var range in ranges)
        {
            // Views may overlap, so one line can be added to several of them.
            if (range.Wants(number))
            {
                range.Add(line);
            }
        }
        return true;
    }
}
