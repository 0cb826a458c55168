using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>Builds diagnostics from the canonical error registry.</summary>
public static class ToolErrors
{
    /// <summary>The canonical read tool's name, fixed by the "read" contract this package builds on.</summary>
    private const string ReadTool = "read";

    /// <summary>The canonical batch read tool's name, fixed by the read and files_read contracts this package builds on.</summary>
    private const string FilesReadTool = "files_read";

    /// <summary>The canonical target listing tool's name, fixed by the build_targets contract this package builds on.</summary>
    private const string BuildTargetsTool = "build_targets";

    /// <summary>The canonical asynchronous build result tool's name, fixed by the build_result contract this package builds on.</summary>
    private const string BuildResultTool = "build_result";

    /// <summary>The canonical build cancellation tool's name, fixed by the build_cancel contract this package builds on.</summary>
    private const string BuildCancelTool = "build_cancel";

    /// <summary>The canonical shell tool's name, fixed by the "shell" contract this package registers.</summary>
    private const string ShellTool = "shell";

    /// <summary>The build_targets description sentence for a lock held by another conversation, kept separate because the registry's parameterized row reads "run {runId}".</summary>
    private const string BusyElsewhereMessage = "Another conversation is building this workspace.";

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode InvalidInputRow = Row("invalid-input", ToolStatus.Refused, "The request is invalid: {field} {rule}.", "Fix the named field and call again.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode DeniedRow = Row("denied", ToolStatus.Refused, "{target} is outside this conversation's permissions.", "Choose a target inside the workspace, or ask the user to change permissions.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode MissingRow = Row("missing", ToolStatus.Failed, "{target} was not found.", "Check the name with a listing tool.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode UnsupportedRow = new(
        "unsupported",
        ToolStatus.Unavailable,
        "This operation is not supported here: {reason}.",
        new ToolText([new ToolClause("Use another tool.", []),
            new ToolClause("Or use {0}.", [ShellTool])]));

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode UnsupportedFormatRow = Row("unsupported-format", ToolStatus.Partial, "{target} is in a format this tool cannot read.", "None; the item is listed in skipped.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode BusyRow = new(
        "busy",
        ToolStatus.Refused,
        "A build is already running for this conversation (run {runId}).",
        new ToolText([new ToolClause("Wait with {0} or stop it with {1}.", [BuildResultTool, BuildCancelTool]),
            new ToolClause("For another conversation's build, wait and retry.", [])]));

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode StaleStateRow = Row("stale-state", ToolStatus.Refused, "{target} changed since it was read.", "Read it again and resubmit.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode ExpiredCursorRow = Row("expired-cursor", ToolStatus.Refused, "The continuation expired.", "Start again without a cursor.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode OutputLimitRow = new(
        "output-limit",
        ToolStatus.Succeeded,
        "The result is longer than one page.",
        new ToolText([new ToolClause("Call again with the returned cursor.", []),
            new ToolClause("For {0} and {1}, call again with offset set to the returned nextLine.", [ReadTool,
                FilesReadTool])]));

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode TooLargeRow = Row("too-large", ToolStatus.Refused, "{target} is larger than the {limit} limit.", "Read a range, or a smaller set.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode NoMatchRow = Row("no-match", ToolStatus.Failed, "The text to replace was not found in {path}.", "Read the file again and copy the exact text.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode AmbiguousMatchRow = Row("ambiguous-match", ToolStatus.Failed, "The text to replace occurs {count} times in {path}.", "Include more context, or set replace_all.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode IoFailureRow = Row("io-failure", ToolStatus.Failed, "{target} could not be read or written: {reason}.", "Retry once; if it fails again, report it.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode ParseIncompleteRow = Row("parse-incomplete", ToolStatus.Partial, "Part of {target} could not be parsed.", "Read the raw log section.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode CancelledRow = Row("cancelled", ToolStatus.Cancelled, "The operation was cancelled.", "Start it again if it is still needed.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode NoTestsMatchedRow = new(
        "no-tests-matched",
        ToolStatus.Failed,
        "No tests matched the selection.",
        new ToolText([new ToolClause("Check the names with {0}, then rerun.", [BuildTargetsTool])]));

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode MissingPrerequisiteRow = Row("missing-prerequisite", ToolStatus.Failed, "{prerequisite} is missing or in use: {detail}.", "Ask the user to provide it.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode NotAttemptedRow = Row("not-attempted", ToolStatus.Refused, "{path} was not written because another item in the request failed.", "Fix the failed item, then resubmit this one with the same expected hash.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode AnchorNotUniqueRow = Row("anchor-not-unique", ToolStatus.Refused, "The {which} anchor '{anchor}' occurs {count} times in {path}; nothing was written.", "Read the file again and choose anchor text that occurs in one line only, or use a line range.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode AnchorMissingRow = Row("anchor-missing", ToolStatus.Refused, "The {which} anchor '{anchor}' does not occur{after} in {path}; nothing was written.", "Read the file again and copy the anchor text exactly.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode ExistsRow = Row("exists", ToolStatus.Refused, "The destination '{path}' already exists; nothing was replaced.", "Choose a destination that does not exist.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode ProtectedPathRow = Row("protected-path", ToolStatus.Refused, "'{path}' is a .git entry or a workspace root; file operations never delete or move it.", "Choose another path.");

    /// <summary>The registry rows this package reads, fixed by the error registry's row set.</summary>
    private static readonly ToolErrorCode UnsupportedArtifactRow = Row("unsupported-artifact", ToolStatus.Refused, "'{path}' is not a plugin package or an app bundle.", "Name a plugin package, a ZIP with plugin.json at its root, or an app bundle folder ending .app.");

    /// <summary>The holes whose values are bare clauses, so a final full stop of their own is trimmed before the template's.</summary>
    private static readonly string[] Sentences = ["rule", "reason", "detail"];

    /// <summary>The defined package rows, fixed at this length by its registry contract.</summary>
    public static IReadOnlyList<ToolErrorCode> Codes { get; } =
        [InvalidInputRow, DeniedRow, MissingRow, UnsupportedRow, UnsupportedFormatRow, BusyRow, StaleStateRow,
            ExpiredCursorRow, OutputLimitRow, TooLargeRow, NoMatchRow, AmbiguousMatchRow, IoFailureRow,
            ParseIncompleteRow, CancelledRow, NoTestsMatchedRow, MissingPrerequisiteRow, NotAttemptedRow,
            AnchorNotUniqueRow, AnchorMissingRow, ExistsRow, ProtectedPathRow, UnsupportedArtifactRow];

    /// <summary>Returns the row with the code, or null when the code is not in this surface.</summary>
    public static ToolErrorCode Find(string code) =>
        Codes.FirstOrDefault(row => string.Equals(row.Code, code, System.StringComparison.Ordinal));

    /// <summary>Input that fails schema or policy validation.</summary>
    /// <param name="field">The named field, a bare identifier.</param>
    /// <param name="rule">The rule in one sentence without a final full stop.</param>
    public static ToolDiagnostic InvalidInput(string field, string rule) =>
        Fill(InvalidInputRow, ("field", field), ("rule", rule));

    /// <summary>A target outside the conversation's permissions.</summary>
    /// <param name="target">The target.</param>
    public static ToolDiagnostic Denied(string target) => Fill(DeniedRow, ("target", target));

    /// <summary>A target that does not exist.</summary>
    /// <param name="target">The target.</param>
    public static ToolDiagnostic Missing(string target) => Fill(MissingRow, ("target", target));

    /// <summary>An operation this environment cannot perform.</summary>
    /// <param name="reason">The reason as a bare clause.</param>
    public static ToolDiagnostic Unsupported(string reason) => Fill(UnsupportedRow, ("reason", reason));

    /// <summary>A target whose format is not supported. The item lives in skipped, never in Diagnostics.</summary>
    /// <param name="target">The target.</param>
    public static ToolDiagnostic UnsupportedFormat(string target) =>
        Fill(UnsupportedFormatRow, ("target", target));

    /// <summary>A run is already active for the workspace.</summary>
    /// <param name="runId">The active run's identifier.</param>
    public static ToolDiagnostic Busy(System.Guid runId) => Fill(BusyRow, ("runId", runId.ToString("D")));

    /// <summary>A workspace busy diagnostic for when another conversation holds the workspace's build, with the busy
    /// row's code, status and recovery but a message that names no run identifier.</summary>
    public static ToolDiagnostic BusyElsewhere() =>
        new(BusyRow.Code, BusyRow.Status, ToolText.Literal(BusyElsewhereMessage), BusyRow.Recovery);

    /// <summary>A source changed after it was read and before a write could use it.</summary>
    /// <param name="target">The target.</param>
    public static ToolDiagnostic StaleState(string target) => Fill(StaleStateRow, ("target", target));

    /// <summary>A continuation token has expired or was evicted.</summary>
    public static ToolDiagnostic ExpiredCursor() => Fill(ExpiredCursorRow);

    /// <summary>The result's inline byte limit was reached.</summary>
    public static ToolDiagnostic OutputLimit() => Fill(OutputLimitRow);

    /// <summary>A resource or request exceeds a named limit.</summary>
    /// <param name="target">The target.</param>
    /// <param name="limit">The exceeded limit.</param>
    public static ToolDiagnostic TooLarge(string target, string limit) =>
        Fill(TooLargeRow, ("target", target), ("limit", limit));

    /// <summary>No occurrence of the requested text.</summary>
    /// <param name="path">The file.</param>
    public static ToolDiagnostic NoMatch(string path) => Fill(NoMatchRow, ("path", path));

    /// <summary>The text occurs more than once without replace_all. count is the occurrence count.</summary>
    /// <param name="count">The occurrence count.</param>
    /// <param name="path">The file.</param>
    public static ToolDiagnostic AmbiguousMatch(int count, string path) => Fill(AmbiguousMatchRow,
        ("count", count.ToString(CultureInfo.InvariantCulture)), ("path", path));

    /// <summary>Reading or writing the named target failed at the I/O level.</summary>
    /// <param name="target">The target.</param>
    /// <param name="reason">The reason as a bare clause.</param>
    public static ToolDiagnostic IoFailure(string target, string reason) =>
        Fill(IoFailureRow, ("target", target), ("reason", reason));

    /// <summary>A structured log or result could not be parsed beyond the listed position.</summary>
    /// <param name="target">The target.</param>
    public static ToolDiagnostic ParseIncomplete(string target) => Fill(ParseIncompleteRow, ("target", target));

    /// <summary>The conversation cancellation token fired.</summary>
    public static ToolDiagnostic Cancelled() => Fill(CancelledRow);

    /// <summary>The restricted test selection contained no tests.</summary>
    public static ToolDiagnostic NoTestsMatched() => Fill(NoTestsMatchedRow);

    /// <summary>A required file, account, or host facility is absent.</summary>
    /// <param name="prerequisite">The prerequisite.</param>
    /// <param name="detail">The missing detail as a bare clause.</param>
    public static ToolDiagnostic MissingPrerequisite(string prerequisite, string detail) =>
        Fill(MissingPrerequisiteRow, ("prerequisite", prerequisite), ("detail", detail));

    /// <summary>A request item that was not attempted because an earlier item failed in an all-or-nothing request.</summary>
    /// <param name="path">The affected resource.</param>
    public static ToolDiagnostic NotAttempted(string path) => Fill(NotAttemptedRow, ("path", path));

    /// <summary>A line_range anchor's literal text occurs more than once in the file, nothing changed.</summary>
    /// <param name="which">The affected anchor position, as the registry's own parameterized text uses it.</param>
    /// <param name="anchor">The anchor's literal text, as given.</param>
    /// <param name="count">How many lines contain the anchor.</param>
    /// <param name="path">The file.</param>
    public static ToolDiagnostic AnchorNotUnique(string which, string anchor, int count, string path) =>
        Fill(AnchorNotUniqueRow, ("which", which), ("anchor", anchor),
            ("count", count.ToString(CultureInfo.InvariantCulture)), ("path", path));

    /// <summary>A line_range anchor's literal text occurs on no eligible line, nothing changed. afterStart adds
    /// " after the start anchor" to the sentence for the end anchor's scan.</summary>
    /// <param name="which">The affected anchor position.</param>
    /// <param name="anchor">The anchor's literal text, as given.</param>
    /// <param name="afterStart">When the scan was the end anchor's, after the already-located start line; false for the start anchor's own scan.</param>
    /// <param name="path">The file.</param>
    public static ToolDiagnostic AnchorMissing(string which, string anchor, bool afterStart, string path) =>
        Fill(AnchorMissingRow, ("which", which), ("anchor", anchor),
            ("after", afterStart ? " after the start anchor" : string.Empty), ("path", path));

    /// <summary>A file or entry already exists at a path the operation would have written; nothing was written.</summary>
    /// <param name="path">The conflicting path.</param>
    public static ToolDiagnostic Exists(string path) => Fill(ExistsRow, ("path", path));

    /// <summary>A path names a repository's .git directory or its literal root, which no file operation writes
    /// through, overwrites through, or replaces a tree through.</summary>
    /// <param name="path">The refused path.</param>
    public static ToolDiagnostic ProtectedPath(string path) => Fill(ProtectedPathRow, ("path", path));

    /// <summary>A path that is neither a plugin package nor an app bundle.</summary>
    /// <param name="path">The refused path.</param>
    public static ToolDiagnostic UnsupportedArtifact(string path) => Fill(UnsupportedArtifactRow, ("path", path));

    /// <summary>The diagnostic for a cursor take that did not find a matching entry, or null when the take found one.</summary>
    /// <param name="take">The completed take.</param>
    public static ToolDiagnostic ForCursor(CursorTake take)
    {
        // A null take is rejected before its status is read, so the switch below never
        // dereferences null and the caller gets the parameter's name.
        System.ArgumentNullException.ThrowIfNull(take);
        // Only Found maps to null, so a caller can treat any non-null result as a refusal. A
        // status added to CursorTakeStatus without an arm here throws instead of passing silently
        // as found.
        return take.Status switch
        {
            CursorTakeStatus.Found => null,
            CursorTakeStatus.Expired => ExpiredCursor(),
            CursorTakeStatus.OtherQuery => InvalidInput("cursor", "belongs to a different request"),
            _ => throw new System.ArgumentOutOfRangeException(nameof(take))
        };
    }

    /// <summary>The refusal for a continuation the cursor store's per-generation byte budget cannot hold, built on the
    /// too-large row with a partial status and its own recovery.</summary>
    /// <param name="limits">The store whose budget was reached.</param>
    public static ToolDiagnostic CursorLimit(CursorStoreLimits limits)
    {
        // Checked before BytesPerGeneration is read, so a null store fails with the parameter's
        // name.
        System.ArgumentNullException.ThrowIfNull(limits);
        // The too-large row gives the code and message, and the with-expression replaces only
        // Status and Recovery on the filled diagnostic. A budget of 1,048,576 bytes reads "The
        // continuation is larger than the 1 MiB cursor limit."
        return TooLarge("The continuation",
            ByteSize.Format(limits.BytesPerGeneration) + " cursor") with
            {
                Status = ToolStatus.Partial,
                Recovery = ToolText.Literal("Narrow the roots, globs or path.")
            };
    }

    /// <summary>Fills a row's single-brace named holes from the supplied values, position-independently. A "rule",
    /// "reason" or "detail" value directly followed by the template's own full stop has its trailing full stops
    /// trimmed, so the sentence ends with one stop only.</summary>
    private static ToolDiagnostic Fill(ToolErrorCode row, params ReadOnlySpan<(string Name, string Value)> values)
    {
        // The 64 spare characters leave room for typical hole values, so short messages fill
        // without the builder growing.
        var text = new StringBuilder(row.Message.Length + 64);
        // The cursor marks the first template character not yet copied. Each pass copies the
        // literal run up to a hole, then the hole's value.
        var cursor = 0;
        // A template that ends exactly on a closing brace leaves the cursor at the length, so the
        // loop stops without appending an empty tail.
        while (cursor < row.Message.Length)
        {
            // A hole is found by its opening brace only. Literal braces are never escaped, so a
            // template can hold no brace that is not a hole.
            var open = row.Message.IndexOf('{', cursor);
            if (open < 0)
            {
                // With no more holes, the rest of the template is copied unchanged. A template
                // with no holes at all, such as the cancelled row, is copied whole on the first
                // pass.
                text.Append(row.Message, cursor, row.Message.Length - cursor);
                break;
            }

            // The scan looks for the next closing brace after the opening one, so hole names
            // cannot nest. A template with an unclosed brace would make close -1 and fail on the
            // range below.
            var close = row.Message.IndexOf('}', open + 1);
            // The name is the text between the braces, compared ordinally and case-sensitively
            // against the supplied names.
            var name = row.Message[(open + 1)..close];
            // Null marks "not supplied", so a caller must pass a non-null value even for a hole
            // meant to stay blank. AnchorMissing passes string.Empty for that reason.
            string value = null;
            // Every supplied pair is checked, so when a name is given twice, the last value wins.
            // Values for names the template lacks are ignored.
            foreach (var supplied in values)
            {
                if (string.Equals(supplied.Name, name, System.StringComparison.Ordinal))
                {
                    value = supplied.Value;
                }
            }

            // A missing hole value throws rather than leaving the braces in the text, so a
            // template and its caller cannot drift apart unnoticed.
            if (value is null)
            {
                // The doubled braces in the interpolated string print the hole literally, for
                // example "{target}".
                throw new System.ArgumentException(
                    $"The {row.Code} message needs a value for {{{name}}}.", nameof(values));
            }

            // Trimming applies only to the clause holes, and only when the template's own full
            // stop follows directly. A stop elsewhere, or a hole at the very end, leaves the value
            // as given.
            if (System.Array.IndexOf(Sentences, name) >= 0 && close + 1 < row.Message.Length
                && row.Message[close + 1] == '.')
            {
                // Every trailing stop is removed, so "read-only.." still ends with the template's
                // single stop. An ellipsis at the end of a reason is lost.
                value = value.TrimEnd('.');
            }

            // The literal run before the hole is copied first, then the value, so template order
            // is kept whatever order the values are supplied in.
            text.Append(row.Message, cursor, open - cursor).Append(value);
            // Copying resumes after the closing brace, so the brace itself never reaches the
            // output.
            cursor = close + 1;
        }

        // Recovery is shared from the row, not rebuilt, so every diagnostic of one code carries
        // the same recovery text.
        return new ToolDiagnostic(row.Code, row.Status, ToolText.Literal(text.ToString()), row.Recovery);
    }

    /// <summary>Builds a registry row from its defined parts.</summary>
    private static ToolErrorCode Row(string code, ToolStatus status, string message, string recovery) =>
        new(code, status, message, ToolText.Literal(recovery));
}
