/*
 * Declares the ls and file_operations tool definitions and implements ls, which lists a directory
 * in pages. ListTool reads the path, restores any cursor before resolving the path, checks that
 * the path exists and is a folder, then sorts the entries and adds rows until the result builder's
 * byte budget refuses one. When entries remain, the next index is stored in the shared cursor
 * store under a key built from the owner, the tool name and a hash of the input, so a later call
 * with the same input continues from that index.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.AgenticFileOperations;

internal static class FileOperationsToolDefinitions
{
    public const string List = "ls";
    public const string FileOperations = "file_operations";

    /// <summary>
    /// Marks the "/path" field as the primary input of kind Path; only the ls definition receives
    /// it, and file_operations passes null instead.
    /// </summary>
    private static readonly PrimaryInputDeclaration PathInput = new(PrimaryInputKind.Path, "/path");

    /// <summary>
    /// The ls schema is a paged object whose only own field is a text path; the effect is
    /// ToolEffect.None, so resolution at the path check is done as a read.
    /// </summary>
    public static AgentToolDefinition ListDefinition { get; } = new(List,
        "List a directory: folders first, then the other entries, each in name order, with each entry's " +
        "kind, size and modification time. Folders are shown with a trailing slash. A long listing " +
        "continues with the returned cursor.",
        ToolSchemas.Input(
            ToolSchemas.Paged(new JsonObject { ["path"] = ToolSchemas.Text() })),
        null, ToolEffect.None, false, PathInput)
    { OutputKeep = ToolOutputKeep.DisplayMask };

    /// <summary>
    /// Each item must match exactly one of five oneOf shapes keyed by a constant op, with 1 to 64
    /// items per call; chmod permissions must be exactly three octal digits, so "755" passes while
    /// "0755" and "78" fail.
    /// </summary>
    public static AgentToolDefinition FileOperationsDefinition { get; } = new(FileOperations,
        "Apply filesystem operations in order, stopping at the first refusal or failure. delete moves an " +
        "entry to the Trash. move and copy require a new destination; copy includes a folder's contents. " +
        "mkdir creates missing parents and leaves existing folders unchanged. chmod sets octal permissions. " +
        "Operations act on links, not their targets, and never delete or move .git itself or a workspace root.",
        ToolSchemas.Input(
            new JsonObject
            {
                ["items"] = new JsonObject
                {
                    ["type"] = "array", ["minItems"] = 1, ["maxItems"] = 64,
                    ["items"] = new JsonObject
                    {
                        ["oneOf"] = new JsonArray(
                            ToolSchemas.Shape(new JsonObject { ["op"] = ToolSchemas.Const("delete"), ["path"] = ToolSchemas.Text() }, "op", "path"),
                            ToolSchemas.Shape(new JsonObject { ["op"] = ToolSchemas.Const("move"), ["sourcePath"] = ToolSchemas.Text(), ["destinationPath"] = ToolSchemas.Text() }, "op", "sourcePath", "destinationPath"),
                            ToolSchemas.Shape(new JsonObject { ["op"] = ToolSchemas.Const("copy"), ["sourcePath"] = ToolSchemas.Text(), ["destinationPath"] = ToolSchemas.Text() }, "op", "sourcePath", "destinationPath"),
                            ToolSchemas.Shape(new JsonObject { ["op"] = ToolSchemas.Const("mkdir"), ["path"] = ToolSchemas.Text() }, "op", "path"),
                            ToolSchemas.Shape(new JsonObject { ["op"] = ToolSchemas.Const("chmod"), ["path"] = ToolSchemas.Text(), ["permissions"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-7]{3}$" } }, "op", "path", "permissions")),
                    },
                },
            },
            "items"),
        null, ToolEffect.WorkspaceMutation, true, null);
}

/// <summary>ls: listing and paged cursors.</summary>
internal sealed class ListTool : IAgentToolHandler
{
    /// <summary>
    /// The services supply refusals, the cursor store and the implementation passed to each result
    /// builder.
    /// </summary>
    public ListTool(FilesServices services) { this.services = services; }
    private FilesServices services;
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input,
        AgentToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        var supplied = ToolFields.OptionalText(input, "path");
        // The target labels every refusal and the result; with no path supplied it is the literal
        // phrase rather than a resolved directory.
        var target = supplied ?? "working directory";
        if (ToolInputRules.RejectNul(input) is { } bad)
        {
            return services.Refuse(context, target, bad);
        }

        var page = PageRequest.Read(input);
        // An omitted path falls back to the snapshot's working directory, which can itself be
        // null.
        var requested = supplied ?? (await context.Files.GetSnapshotAsync(cancellationToken).ConfigureAwait(false)).WorkingDirectory;
        if (requested is null)
        {
            return services.Refuse(context, target, ToolErrors.InvalidInput("path",
                "is required, because this conversation has no working directory"));
        }

        // A resumed listing is restored before the path is resolved or anything is read, so a stale cursor
        // names the workspace it was handed out for.
        var key = new CursorKey(context.Owner, FileOperationsToolDefinitions.List, CursorQuery.Hash(input));
        ListCursor? resume = null;
        if (page.Cursor is { } continued)
        {
            // Take checks the cursor against the key, so a cursor issued for another owner or for
            // different input is rejected through ForCursor.
            var taken = services.Cursors.Take(continued, key);
            if (ToolErrors.ForCursor(taken) is { } rejected)
            {
                return services.Refuse(context, target, rejected);
            }

            // Cursor state of any other type is reported as expired rather than trusted as a list
            // position.
            resume = taken.State as ListCursor;
            if (resume is null)
            {
                return services.Refuse(context, target, ToolErrors.ExpiredCursor());
            }
        }

        var (path, refusal) = await CanonicalPath.ResolveCheckedAsync(context, "path", requested, ToolEffect.None, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
        {
            return services.Refuse(context, target, refusal);
        }

        // A resolved path with no entry means nothing exists there.
        if (path.Entry is null)
        {
            return services.Refuse(context, target, ToolErrors.Missing(requested));
        }

        if (path.Entry.Kind is not FileEntryKind.Directory)
        {
            return services.Refuse(context, target, ToolErrors.InvalidInput("path", "names a file, not a folder"));
        }

        IReadOnlyList<FileEntry> entries;
        try
        {
            entries = await context.Files.ListAsync(path.Path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (FilesServices.ReadFailure(exception, requested) is { } failed)
        {
            return services.Refuse(context, target, failed);
        }

        // Folders first, then everything else, each name order, so a long directory still presents the
        // shape of the tree an agent is most likely to go looking for.
        var ordered = new List<FileEntry>();
        // Ordinal comparison sorts by character code, so "B" comes before "a".
        ordered.AddRange(entries.Where(entry => entry.Kind == FileEntryKind.Directory).OrderBy(entry => entry.Name, StringComparer.Ordinal));
        ordered.AddRange(entries.Where(entry => entry.Kind != FileEntryKind.Directory).OrderBy(entry => entry.Name, StringComparer.Ordinal));
        var listing = ordered.ToArray();

        var result = new ToolResultBuilder(services.Implementation, context.AvailableTools, target, page.MaxBytes);
        result.Data["directory"] = path.Path;
        result.Data["total"] = listing.Length;
        var rows = new JsonArray();
        // A fresh call starts at zero; a resumed one starts at the stored index, so with ten
        // entries and Next of 4 the fifth entry is tried first.
        var scan = resume?.Next ?? 0;
        // The budget is checked against the text unit before the JSON row is added, so the refused
        // entry is left out and becomes the next start index.
        while (scan < listing.Length && result.TryAddUnit(Unit(listing[scan])))
        {
            rows.Add(Json(listing[scan]));
            scan++;
        }

        result.Data["entries"] = rows;
        // Only a truly empty folder gets this line; a resumed page that adds nothing does not.
        if (listing.Length == 0)
        {
            result.AddLine(path.Path + " is empty.");
        }

        // Remaining entries produce a cursor holding scan, so if six of ten fit starting at zero
        // the next call resumes at index 6.
        if (scan < listing.Length)
        {
            var cursor = services.Cursors.Add(key, new ListCursor(scan)).CursorId;
            if (cursor is not null)
            {
                result.Continuation = cursor;
            }
            else
            {
                // When the store gives no id, the page is returned without a continuation and
                // marked Partial with the store's limit as the diagnostic.
                result.Status = ToolStatus.Partial;
                result.Diagnostic = ToolErrors.CursorLimit(CursorStoreLimits.Default);
            }
        }

        return result.Build();
    }

    /// <summary>
    /// Builds the tab-separated text counted against the page budget, for example "src/\tmodified
    /// …" for a folder or "a.txt\t120 bytes\tmodified …" for a file; the modified part is dropped
    /// when the time is unknown.
    /// </summary>
    private static string Unit(FileEntry entry)
    {
        var modified = entry.LastModifiedUtc is { } at ? "\tmodified " + Time(at) : string.Empty;
        return entry.Kind switch
        {
            FileEntryKind.Directory => entry.Name + "/" + modified,
            FileEntryKind.File => string.Create(CultureInfo.InvariantCulture, $"{entry.Name}\t{entry.Size} bytes{modified}"),
            _ => entry.Name + "\tother" + modified,
        };
    }

    /// <summary>
    /// The JSON row keeps the raw size for every kind and a null modified value when the time is
    /// unknown.
    /// </summary>
    private static JsonObject Json(FileEntry entry) => new()
    {
        ["name"] = entry.Name,
        ["kind"] = Kind(entry.Kind),
        ["size"] = entry.Size,
        ["modified"] = entry.LastModifiedUtc is { } at ? Time(at) : null,
    };

    private static string Kind(FileEntryKind kind) => kind switch
    {
        FileEntryKind.File => "file",
        FileEntryKind.Directory => "directory",
        _ => "other",
    };

    /// <summary>
    /// Converts to UTC first and uses the round-trip "O" format, so the text always ends in "Z"
    /// whatever offset the entry carried.
    /// </summary>
    private static string Time(DateTimeOffset at) => at.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    // The position to resume from, and nothing else. What was asked for travels in the query hash; what is
    // known about the workspace travels in the owner; the path that carried it is never stored.
    private sealed record ListCursor(int Next) : ICursorState
    {
        /// <summary>
        /// The record holds a single int, so its size estimate is a fixed value from
        /// CursorStateSize.
        /// </summary>
        public long EstimatedBytes => CursorStateSize.Estimate(0, 1);
    }
}
