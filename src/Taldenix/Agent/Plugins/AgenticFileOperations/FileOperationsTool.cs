/*
 * Carries out a batch of file operations (delete to trash, move, copy, mkdir, chmod) in the
 * conversation's file scope and reports one result item per request entry. ExecuteAsync checks the
 * raw input, parses every entry into an Operation, takes one file scope snapshot for the whole
 * batch, and then applies the entries in order through ApplyAsync. ApplyAsync resolves each path
 * with ResolveAsync, runs IsProtected for deletes and moves, and dispatches on the op. Done and
 * Stop turn each outcome into a status word plus an optional diagnostic. The first entry that
 * produces a diagnostic stops the batch, and every later entry is reported as not attempted.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.AgenticFileOperations;

/// <summary>
/// Copies, moves, removes, creates directories and changes permissions, one item or several per call.
/// </summary>
internal sealed class FileOperationsTool(FilesServices services) : IAgentToolHandler
{
    private FilesServices filesServices = services;

/// <summary>
/// Copies, moves, removes, creates directories and changes permissions, one item or several per call.
/// </summary>
public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
{
    ArgumentNullException.ThrowIfNull(context);
    // Both checks run on the raw input before any entry is parsed, so a rejected request returns a
    // single refusal instead of per-item results.
    if (ToolInputRules.RejectNul(input) is { } illegal) return filesServices.Refuse(context, "request", illegal);
    if (BatchLimits.CheckSize(input) is { } tooLarge) return filesServices.Refuse(context, "request", tooLarge);
    // Each entry gets a prefix such as items[2], which later diagnostics extend into field names
    // like items[2].sourcePath.
    var operations = input.GetProperty("items").EnumerateArray()
        .Select((item, index) => Operation.Read(item, string.Create(CultureInfo.InvariantCulture, $"items[{index}]"))).ToList();
    // One snapshot serves every entry, so all items in the batch resolve and check protection
    // against the same working directory and roots.
    var snapshot = await context.Files.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
    var builder = new ToolResultBuilder(filesServices.Implementation, context.AvailableTools,
        operations.Count == 1 ? "1 item" : string.Create(CultureInfo.InvariantCulture, $"{operations.Count} items"), 32768);

    // Set by the first entry that returns a diagnostic. An mkdir that finds an existing directory
    // returns unchanged with no diagnostic, so it does not stop the batch.
    var stopped = false;
    foreach (var operation in operations)
    {
        var entry = builder.AddItem(operation.Target);
        entry.Data["op"] = operation.Op;
        string outcome;
        if (stopped)
        {
            outcome = "not-attempted";
            entry.Diagnostic = ToolErrors.NotAttempted(operation.Target) with
            {
                Recovery = ToolText.Literal("Fix the failed item, then resubmit this one.")
            };
        }
        else
        {
            var result = await ApplyAsync(context, snapshot, operation, entry, cancellationToken).ConfigureAwait(false);
            outcome = result.outcome;
            entry.Diagnostic = result.problem;
            stopped = entry.Diagnostic is not null;
        }
        entry.Data["status"] = outcome;
        // Produces summaries such as "copy to b.txt" or "mkdir, unchanged"; the succeeded, failed
        // and refused outcomes get no suffix.
        entry.Summary = operation.Summary + (outcome is "unchanged" or "not-attempted" ? ", " + outcome : "");
    }
    return builder.Build();
}

private static async Task<(string outcome, ToolDiagnostic? problem)> ApplyAsync(AgentToolExecutionContext context,
    FileScopeSnapshot snapshot, Operation operation, ToolResultItem entry, CancellationToken cancellationToken)
{
    // Path resolution comes first even for an unknown op or a chmod with unparsable permissions,
    // so a bad path is reported before those input errors.
    var (first, firstProblem) = await ResolveAsync(context, snapshot, operation.FirstField, operation.First, cancellationToken).ConfigureAwait(false);
    if (firstProblem is not null) return Stop(firstProblem);
    // The check runs on the resolved path, so "sub/../.git" under working directory /work becomes
    // /work/.git and is refused.
    if ((operation.Op is "delete" or "move") && IsProtected(snapshot, first!))
        return Stop(ToolErrors.ProtectedPath(operation.First));
    entry.Data[operation.Second is null ? "path" : "from"] = first;
    string? second = null;
    if (operation.Second is not null)
    {
        (second, firstProblem) = await ResolveAsync(context, snapshot, operation.Prefix + ".destinationPath", operation.Second, cancellationToken).ConfigureAwait(false);
        if (firstProblem is not null) return Stop(firstProblem);
        entry.Data["to"] = second;
    }
    if (operation.ModeText is not null) entry.Data["mode"] = operation.ModeText;

    var scope = context.Files;
    try
    {
        switch (operation.Op)
        {
            case "delete": return Done(await scope.MoveToTrashAsync(first!, cancellationToken).ConfigureAwait(false), operation);
            case "move": return Done(await scope.MoveAsync(first!, second!, cancellationToken).ConfigureAwait(false), operation);
            case "copy": return Done(await scope.CopyAsync(first!, second!, cancellationToken).ConfigureAwait(false), operation);
            case "mkdir":
                // If the entry already exists, a directory counts as unchanged and anything else
                // is a conflict, so repeating an mkdir is harmless.
                var existing = await scope.GetInfoAsync(first!, cancellationToken).ConfigureAwait(false);
                if (existing is not null)
                    return existing.Kind is FileEntryKind.Directory
                        ? ("unchanged", null)
                        : Stop(ToolErrors.Exists(operation.First));
                await scope.CreateDirectoryAsync(first!, cancellationToken).ConfigureAwait(false);
                return ("succeeded", null);
            // The default branch acts only for chmod with a parsed Mode; any other op, or a chmod
            // whose permissions did not parse, is refused.
            default:
                if (operation.Op is not "chmod" || operation.Mode is null)
                    return Stop(operation.Op is "chmod"
                        ? ToolErrors.InvalidInput(operation.Prefix + ".permissions", "must be an octal number")
                        : ToolErrors.InvalidInput(operation.Prefix + ".op", "must be delete, move, copy, mkdir or chmod"));
                // The item is inspected before SetModeAsync so that a missing path or a symbolic
                // link gets its own diagnostic.
                var subject = await scope.InspectAsync(first!, cancellationToken).ConfigureAwait(false);
                if (subject.Kind is FileInspectionKind.Missing) return Stop(ToolErrors.Missing(operation.First));
                if (subject.Kind is FileInspectionKind.SymbolicLink)
                    return Stop(ToolErrors.Unsupported("chmod does not change a symbolic link; name its target")
                        with { Status = ToolStatus.Refused });
                return Done(await scope.SetModeAsync(first!, operation.Mode!.Value, cancellationToken).ConfigureAwait(false), operation);
        }
    }
    catch (PlatformNotSupportedException notSupported)
    {
        return Stop(ToolErrors.Unsupported(notSupported.Message));
    }
    catch (Exception exception) when (FilesServices.ReadFailure(exception, operation.First) is { } failure)
    {
        return Stop(failure);
    }
}

/// <summary>
/// Any outcome other than Done or DestinationExists is reported as the source being missing. A
/// conflict names the destination when there is one.
/// </summary>
private static (string outcome, ToolDiagnostic? problem) Done(FileOperationOutcome outcome, Operation operation) =>
    outcome switch
    {
        FileOperationOutcome.Done => ("succeeded", null),
        FileOperationOutcome.DestinationExists => Stop(ToolErrors.Exists(operation.Second ?? operation.First)),
        _ => Stop(ToolErrors.Missing(operation.First))
    };

/// <summary>
/// A Failed status maps to "failed" and every other status to "refused"; either way the diagnostic
/// is non-null, so the caller stops the batch.
/// </summary>
private static (string outcome, ToolDiagnostic? problem) Stop(ToolDiagnostic problem) =>
    (problem.Status is ToolStatus.Failed ? "failed" : "refused", problem);

/// <summary>Resolve a requested path through its checked parent directory.</summary>
private static async Task<(string? path, ToolDiagnostic? problem)> ResolveAsync(AgentToolExecutionContext context,
    FileScopeSnapshot snapshot, string field, string requested, CancellationToken cancellationToken)
{
    string full;
    // Example: with working directory /work, "a/../b/" becomes /work/a/../b/, and the next steps
    // reduce it to /work/b.
    if (Path.IsPathFullyQualified(requested))
    {
        full = requested;
    }
    else if (snapshot.WorkingDirectory is { } directory)
    {
        full = Path.Combine(directory, requested);
    }
    else
    {
        return (null, ToolErrors.InvalidInput(field, "must be an absolute path, because this conversation has no working directory"));
    }
    // GetFullPath collapses "." and "..", and the trailing separator is trimmed because
    // GetFileName on "/work/b/" would return an empty name.
    full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(full));

    // GetDirectoryName returns null for a root such as "/", and then the root itself is passed to
    // the checked resolver.
    var parent = Path.GetDirectoryName(full);
    var (canonical, problem) = await CanonicalPath.ResolveCheckedAsync(context, field, parent ?? full,
        ToolEffect.Observe, cancellationToken).ConfigureAwait(false);
    if (problem is not null) return (null, problem);
    // Only the parent goes through CanonicalPath; the final name is joined to the canonical parent
    // afterwards, so the item itself need not pass that check.
    return ((parent is null ? canonical.Path : PathRules.Current.ResolveEntry(Path.Join(canonical.Path, Path.GetFileName(full)))), null);
}

/// <summary>True for a file root itself or any version control directory.</summary>
private static bool IsProtected(FileScopeSnapshot snapshot, string path)
{
    // The comparison is ordinal and case-sensitive, and it matches a final component named .git at
    // any depth.
    if (string.Equals(Path.GetFileName(path), ".git", StringComparison.Ordinal)) return true;
    // Root paths are trimmed to match the trimmed form from ResolveAsync, so a root stored as
    // /home/u/proj/ still equals /home/u/proj.
    return snapshot.Roots.Any(root => string.Equals(Path.TrimEndingDirectorySeparator(root.Path), path, StringComparison.Ordinal));
}

/// <summary>One issued operation.</summary>
private sealed class Operation
{
    public required string Prefix { get; init; }
    public required string Op { get; init; }
    public required string First { get; init; }
    public string? Second { get; init; }
    public UnixFileMode? Mode { get; init; }
    public string? ModeText { get; init; }

    /// <summary>
    /// The field name tracks the input shape: ".path" for single-path ops and ".sourcePath" for
    /// move and copy.
    /// </summary>
    public string FirstField => Prefix + (Second is null ? ".path" : ".sourcePath");
    public string Target => First;

    /// <summary>
    /// Built from the requested strings, not the resolved paths, so it echoes what the caller
    /// wrote.
    /// </summary>
    public string Summary => Op switch { "move" or "copy" => Op + " to " + Second, "chmod" => Op + " " + ModeText, _ => Op };

    public static Operation Read(JsonElement item, string prefix)
    {
        var op = ToolFields.Text(item, "op");
        if (op is "move" or "copy")
            return new()
            {
                Prefix = prefix,
                Op = op,
                First = ToolFields.Text(item, "sourcePath"),
                Second = ToolFields.Text(item, "destinationPath")
            };
        var path = ToolFields.Text(item, "path");
        if (op is not "chmod") return new() { Prefix = prefix, Op = op, First = path };
        var text = ToolFields.Text(item, "permissions");
        UnixFileMode? mode = null;
        // Parses as base 8, so "755" becomes 493. On bad text Mode stays null while ModeText keeps
        // the text, and ApplyAsync then refuses the chmod.
        try { mode = (UnixFileMode)Convert.ToInt32(text, 8); }
        catch (Exception exception) when (exception is FormatException or ArgumentException or OverflowException) { }
        return new()
        {
            Prefix = prefix,
            Op = op,
            First = path,
            Mode = mode,
            ModeText = text
        };
    }
}
}
