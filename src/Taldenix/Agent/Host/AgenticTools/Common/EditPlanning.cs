using System.Globalization;
using System.Text;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// Shared planning behind every mutating file tool: resolve the file, take its
/// identity and content, and build the replacement content bytes under the
/// expected identity.
/// </summary>
internal static class EditPlanning
{
    /// <summary>Resolve and inspect the target of a planned edit.</summary>
    /// <param name="context">The tool's execution context.</param>
    /// <param name="target">The path the caller passed.</param>
    /// <param name="field">The input field naming it.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>
    /// The plan so far: decided (with a problem) when the target cannot be
    /// edited as requested, otherwise pending its content, and the file's
    /// current content when there is one.
    /// </returns>
    public static async Task<(PlannedEdit Plan, CurrentFile? Current)> StartAsync(
        AgentToolExecutionContext context, string target, string field, CancellationToken cancellationToken
    )
    {
        var plan = new PlannedEdit(target, field);
        var (canonical, problem) = await CanonicalPath.ResolveCheckedAsync(
            context, field, target, ToolEffect.Write, cancellationToken
        ).ConfigureAwait(false);
        if (problem is not null) {
            plan.Problem = problem;
            return (plan, null);
        }

        plan.Path = canonical.Path;
        var entry = canonical.Entry;
        // A missing entry leaves the plan pending with no current content, so only a whole write
        // can create the file.
        if (entry is null) {
            return (plan, null);
        }

        if (entry.Kind != FileEntryKind.File) {
            plan.Problem = ToolErrors.InvalidInput(
                field, entry.Kind == FileEntryKind.Directory ? "names a folder, not a file" : "is not a regular file"
            );
            return (plan, null);
        }

        try {
            var current = await CurrentFile.ReadAsync(
                context.Files, canonical.Path, entry.Size ?? 0, cancellationToken
            ).ConfigureAwait(false);
            plan.Existed = true;
            plan.BeforeHash = current.Sha256;
            return (plan, current);
        } catch (Exception exception) when (FilesServices.ReadFailure(exception, target) is { } failure) {
            plan.Problem = failure;
            return (plan, null);
        }
    }

    /// <summary>
    /// Replace every non-overlapping match of each edit with its replacement,
    /// in the file's own newline dialect, so the edit neither converts the
    /// rest of the file's lines nor forces a dialect.
    /// </summary>
    /// <param name="plan">The plan the new content and identities are set on.</param>
    /// <param name="current">The file's current content.</param>
    /// <param name="edits">The matches and their replacements, in discovery order.</param>
    /// <param name="editsField">The input field the edits came from, for failures.</param>
    public static void Replace(PlannedEdit plan, CurrentFile current, IReadOnlyList<(string Find, string Replace, bool ReplaceAll)> edits, string editsField)
    {
        // Only a decoded text file can be edited this way. A file with no decoded text or no known
        // encoding is reported as an unsupported format, with a failed status.
        if (current is not { Text: { } text, Encoding: { } encoding }) {
            plan.Problem = ToolErrors.UnsupportedFormat(plan.Target) with { Status = ToolStatus.Failed };
            return;
        }

        var style = TextFileCodec.Dominant(text);
        var pending = new List<(int Position, int Length, string Inserted)>();
        foreach (var (find, replace, replaceAll) in edits) {
            // Matching is done in the file's dominant newline style, so a find string written with
            // "\n" still matches a file using "\r\n".
            var (positions, length) = TextEdits.Find(text, find, style);
            // Any edit that finds nothing fails the whole plan, and no partial content is
            // produced.
            if (positions.Count == 0) {
                plan.Problem = ToolErrors.NoMatch(plan.Target);
                return;
            }

            // Several matches without replace-all would make the edit's target unclear, so the
            // whole plan fails instead of picking one.
            if (positions.Count > 1 && !replaceAll) {
                plan.Problem = ToolErrors.AmbiguousMatch(positions.Count, plan.Target);
                return;
            }

            var inserted = TextFileCodec.ConvertLineBreaks(replace, style);
            pending.AddRange(positions.Select(position => (position, length, inserted)));
        }

        // The edits are applied together against the original text, so their positions never shift
        // between edits.
        var replacements = pending.OrderBy(replacement => replacement.Position).ToList();
        for (var index = 1; index < replacements.Count; index++) {
            // Sorted by position, an edit overlaps when it starts before the previous one ends.
            // For example, a match at 10 of length 5 covers 10 to 14, so a match at 12 is
            // rejected. Touching edits, such as one at 15, are allowed.
            if (replacements[index].Position < replacements[index - 1].Position + replacements[index - 1].Length) {
                plan.Problem = ToolErrors.InvalidInput(editsField, "overlap: two edits replace the same text");
                return;
            }
        }

        try {
            // Encoding with the file's own encoding can throw when the new text holds characters
            // that encoding cannot represent. That case is reported as bad input.
            plan.Content = TextFileCodec.Encode(TextEdits.Apply(text, replacements), encoding);
        } catch (EncoderFallbackException) {
            plan.Problem = ToolErrors.InvalidInput(editsField, "holds text that cannot be encoded");
            return;
        }

        // The expected hash ties the write to the content read here, so a file that changed since
        // then can be detected.
        plan.ExpectedHash = current.Sha256;
        plan.Replacements = replacements.Count;
    }

    /// <summary>
    /// Replace one region of the file - by lines or between two anchors - with
    /// the given text, in the file's own newline dialect, so the edit neither
    /// converts the rest of the file's lines nor forces a dialect.
    /// <paramref name="block"/>'s geometry is already inspected against the
    /// file's current lines; only its text is decoded and validated here.
    /// </summary>
    public static void Block(PlannedEdit plan, CurrentFile current, BlockEdit block, string operationField)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(block);
        if (current is not { Text: { } text, Encoding: { } encoding }) {
            plan.Problem = ToolErrors.UnsupportedFormat(plan.Target) with { Status = ToolStatus.Failed };
            return;
        }

        var lines = TextLine.Split(text);
        (int First, int Last) range;
        if (block.StartAnchor is { } startAnchor && block.EndAnchor is { } endAnchor) {
            var startMatches = Enumerable.Range(0, lines.Count)
                .Where(index => lines[index].Content(text).Contains(startAnchor, StringComparison.Ordinal)).ToArray();
            var endMatches = Enumerable.Range(0, lines.Count)
                .Where(index => lines[index].Content(text).Contains(endAnchor, StringComparison.Ordinal)).ToArray();
            // Uniqueness of both anchors is checked before presence, so an ambiguous anchor is
            // reported even when the other one is absent.
            if (startMatches.Length > 1) {
                plan.Problem = ToolErrors.AnchorNotUnique("start", startAnchor, startMatches.Length, plan.Target);
                return;
            }

            if (endMatches.Length > 1) {
                plan.Problem = ToolErrors.AnchorNotUnique("end", endAnchor, endMatches.Length, plan.Target);
                return;
            }

            if (startMatches.Length == 0) {
                plan.Problem = ToolErrors.AnchorMissing("start", startAnchor, false, plan.Target);
                return;
            }

            // The end anchor must sit on a later line than the start anchor. An end anchor found
            // only on or above the start line is reported as missing, not as out of order.
            if (endMatches.Length == 0 || endMatches[0] <= startMatches[0]) {
                plan.Problem = ToolErrors.AnchorMissing("end", endAnchor, true, plan.Target);
                return;
            }

            range = (startMatches[0], endMatches[0]);
        } else {
            if (block.EndLine > lines.Count) {
                plan.Problem = ToolErrors.InvalidInput(operationField + ".endLine", string.Create(CultureInfo.InvariantCulture, $"must be at most {lines.Count}, the file's line count"));
                return;
            }

            // Block lines are 1-based and inclusive. Lines 3 to 5 become indices 2 to 4 here. Only
            // the upper bound is checked here, because the block's geometry was inspected earlier.
            range = (block.StartLine - 1, block.EndLine - 1);
        }

        var style = TextFileCodec.Dominant(text);
        var inserted = TextFileCodec.ConvertLineBreaks(block.Text, style);
        // Keep the region's line-based shape: a region that ends with a line
        // break takes a terminator for a terminator, never a bare line.
        if (inserted.Length > 0 && lines[range.Last].HasBreak && inserted[^1] is not '\n' and not '\r') {
            inserted += TextFileCodec.ConvertLineBreaks("\n", style);
        }

        // The region runs from the first line's start to the last line's end, including that
        // line's terminator. Lines outside the region keep their own breaks.
        var start = lines[range.First].Start;
        try {
            plan.Content = TextFileCodec.Encode(TextEdits.Apply(text, [(start, lines[range.Last].End - start, inserted)]), encoding);
        } catch (EncoderFallbackException) {
            plan.Problem = ToolErrors.InvalidInput(operationField + ".text", "holds text that cannot be encoded");
            return;
        }

        plan.ExpectedHash = current.Sha256;
        plan.Replacements = 1;
    }

    /// <summary>
    /// Encode replacement content in whole-file terms, expecting the current
    /// file's identity when there is one.
    /// </summary>
    public static void Write(PlannedEdit plan, CurrentFile? current, string content, string contentField)
    {
        try {
            plan.Content = CurrentFile.WriteBytes(current, content);
            // A new file has no current identity, so the expected hash stays null.
            plan.ExpectedHash = current?.Sha256;
        } catch (EncoderFallbackException) {
            plan.Problem = ToolErrors.InvalidInput(contentField, "holds text that cannot be encoded");
        }
    }
}
