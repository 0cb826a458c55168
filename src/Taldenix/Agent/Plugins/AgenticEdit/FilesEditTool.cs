/*
 * Applies a batch of file changes, each guarded by the caller's expectation of the file's current
 * state. Input is rejected outright for NUL characters or excess size, then every item is parsed
 * into an ItemRequest and planned through EditPlanning.StartAsync. Each plan that survives the
 * duplicate-path and stale-state checks gets its operation attached, and the whole set goes to
 * EditBatch.ApplyAsync in one call. The result pairs requests, plans and outcomes by position and
 * lists which paths were applied and which were not.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;
using static Taldenix.Agent.Host.AgenticTools.Common.ToolFields;

namespace Taldenix.Agent.Plugins.AgenticEdit;

internal sealed class FilesEditTool(FilesServices services) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input,
        AgentToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Both whole-input checks run before any item is read, so a rejected request never reaches
        // planning.
        if (ToolInputRules.RejectNul(input) is { } nul)
            return services.Refuse(context, "request", nul);
        if (BatchLimits.CheckSize(input) is { } size)
            return services.Refuse(context, "request", size);
        var createParents = Flag(input, "createParents", false);
        var requests = new List<ItemRequest>();
        var index = 0;
        // The index advances once per item, giving prefixes such as "items[0]", "items[1]"; the
        // first unreadable item refuses the whole call before anything is planned.
        foreach (var item in input.GetProperty("items").EnumerateArray())
            if (ItemRequest.Read(item, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"items[{index++}]"), out var request) is { } refusal)
                return services.Refuse(context, "request", refusal);
            else requests.Add(request);
        var planned = new List<(PlannedEdit Edit, CurrentFile? Before)>();
        foreach (var request in requests)
            planned.Add(await EditPlanning.StartAsync(context, request.Path, request.Field, cancellationToken).ConfigureAwait(false));
        // Only plans with a resolved path and no problem are compared, so an item that already
        // failed planning cannot trigger the duplicate refusal.
        if (BatchLimits.RejectDuplicates("items", planned.Where(entry => entry.Edit.Path is not null && entry.Edit.Problem is null).Select(entry => entry.Edit.Path!)) is { } duplicate)
            return services.Refuse(context, "request", duplicate);
        for (var i = 0; i < requests.Count; i++)
        {
            var (edit, before) = planned[i];
            var request = requests[i];
            // Set on every plan before the problem skip, so failed items carry the flag as well.
            edit.CreateParents = createParents;
            if (edit.Problem is not null) continue;
            // With ExpectAbsent, any existing file is stale; otherwise the expected hash must
            // equal the current SHA-256 ordinally, so an expected "abc" against a missing file
            // (before is null) is stale, while a null expectation matches only a missing file.
            if (request.ExpectAbsent ? before is not null : !string.Equals(request.ExpectedHash, before?.Sha256, StringComparison.Ordinal))
            {
                edit.Problem = ToolErrors.StaleState(request.Path);
                continue;
            }
            // Read fills exactly one of Edits, Block or Text, and they are tried in that order, so
            // Text is non-null on the final branch.
            if (request.Edits is { } edits)
                EditPlanning.Replace(edit, before, edits, request.Prefix + ".operation.edits");
            else if (request.Block is { } block)
                EditPlanning.Block(edit, before, block, request.Prefix + ".operation");
            else
                EditPlanning.Write(edit, before, request.Text!, request.Prefix + ".operation.text");
        }
        // Items with a recorded Problem still go into the batch; the loop below reads outcomes[i]
        // beside planned[i] and requests[i], so results are matched by position.
        var outcomes = await EditBatch.ApplyAsync(context.Files, [.. planned.Select(entry => entry.Edit)], cancellationToken).ConfigureAwait(false);
        var result = new ToolResultBuilder(
            services.Implementation,
            context.AvailableTools,
            requests.Count == 1 ? "1 file" : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{requests.Count} files"),
            32_768)
        {
            Status = EditBatch.CallStatus(outcomes)
        };
        var applied = new JsonArray();
        var notApplied = new JsonArray();
        for (var i = 0; i < requests.Count; i++)
        {
            var edit = planned[i].Edit;
            var outcome = outcomes[i];
            // Falls back to the requested path when planning produced no resolved one.
            var path = edit.Path ?? requests[i].Path;
            var item = result.AddItem(requests[i].Path);
            item.Diagnostic = outcome.Diagnostic;
            item.Data["path"] = path;
            item.Data["status"] = outcome.Status;
            item.Data["beforeHash"] = outcome.BeforeHash;
            item.Data["afterHash"] = outcome.AfterHash;
            item.Data["changed"] = outcome.Changed;
            // The replacement count is reported only for successful outcomes and is null
            // otherwise.
            item.Data["replacements"] = outcome.Succeeded ? edit.Replacements : null;
            // Successful items show status, an optional replacement count and the hashes;
            // "conflict" and "not-attempted" show only the status, and any other failure leaves
            // the summary null, relying on the diagnostic.
            item.Summary = outcome.Succeeded
                ? $"{outcome.Status}{(edit.Replacements is { } replacements ? $", {replacements.ToString(System.Globalization.CultureInfo.InvariantCulture)} replacements" : "")}; {EditText.Hashes(outcome)}"
                : outcome.Status is "conflict" or "not-attempted" ? outcome.Status : null;
            (outcome.Succeeded ? applied : notApplied).Add(path);
        }
        result.Data["appliedPaths"] = applied;
        result.Data["notAppliedPaths"] = notApplied;
        result.AddLine($"Holding the requested content: {Join(applied)}.");
        result.AddLine($"Not applied: {Join(notApplied)}.");
        return result.Build();
    }

    /// <summary>
    /// An empty list prints as "none" rather than an empty string.
    /// </summary>
    private static string Join(JsonArray paths) => paths.Count == 0 ? "none" : string.Join(", ", paths.Select(path => path!.GetValue<string>()));

    /// <summary>
    /// Parsed form of one batch item, with Prefix used to build field names in diagnostics.
    /// </summary>
    private sealed class ItemRequest
    {
        public required string Prefix { get; init; }
        public required string Path { get; init; }
        public string Field => Prefix + ".path";
        public bool ExpectAbsent { get; init; }
        public string? ExpectedHash { get; init; }
        public IReadOnlyList<(string Old, string New, bool All)>? Edits { get; init; }
        public string? Text { get; init; }
        public BlockEdit? Block { get; init; }

        /// <summary>
        /// A "write" change keeps replacementText as-is; "expected.absent" is allowed only with a
        /// write; "lines" and "anchors" become a BlockEdit; any other kind is read as an edits
        /// array of oldText/newText/all entries. When absent is set, the expected hash is ignored
        /// and left null.
        /// </summary>
        public static ToolDiagnostic? Read(JsonElement item, string prefix, out ItemRequest request)
        {
            request = null!;
            var path = ToolFields.Text(item, "path");
            var expected = item.GetProperty("expected");
            var absent = Flag(expected, "absent", false);
            var hash = absent ? null : OptionalText(expected, "sha256");
            var change = item.GetProperty("change");
            var kind = ToolFields.Text(change, "kind");
            if (kind == "write")
            {
                request = new ItemRequest { Prefix = prefix, Path = path, ExpectAbsent = absent, ExpectedHash = hash, Text = ToolFields.Text(change, "replacementText") };
                return null;
            }
            if (absent)
                return ToolErrors.InvalidInput(prefix + ".change", "must be a write when the file is expected to be absent");
            if (kind is "lines" or "anchors")
            {
                if (ReadBlock(change, kind, prefix + ".change", out var block) is { } blockRefusal) return blockRefusal;
                request = new ItemRequest { Prefix = prefix, Path = path, ExpectedHash = hash, Block = block };
                return null;
            }
            var edits = change.GetProperty("edits").EnumerateArray().Select(edit => (ToolFields.Text(edit, "oldText"), ToolFields.Text(edit, "newText"), Flag(edit, "all", false))).ToList();
            request = new ItemRequest { Prefix = prefix, Path = path, ExpectedHash = hash, Edits = edits };
            return null;
        }

        /// <summary>
        /// Anchor blocks store 0 for both line numbers and carry the start and end anchors; line
        /// blocks carry no anchors. An endLine equal to startLine is accepted, e.g. 5 to 5, while 5
        /// to 4 is refused.
        /// </summary>
        private static ToolDiagnostic? ReadBlock(JsonElement operation, string kind, string field, out BlockEdit block)
        {
            block = null!;
            var replacement = ToolFields.Text(operation, "replacementText");
            if (kind == "anchors")
            {
                if (Anchor(operation, "start", field + ".start", out var start) is { } begin) return begin;
                if (Anchor(operation, "end", field + ".end", out var end) is { } stop) return stop;
                block = new BlockEdit(replacement, 0, 0, start, end);
                return null;
            }
            var first = Integer(operation, "startLine", 1);
            var last = Integer(operation, "endLine", 1);
            if (last < first) return ToolErrors.InvalidInput(field + ".endLine", "must be at least startLine");
            block = new BlockEdit(replacement, first, last, null, null);
            return null;
        }

        /// <summary>
        /// An anchor containing a carriage return or line feed is refused, so each anchor stays one
        /// line.
        /// </summary>
        private static ToolDiagnostic? Anchor(JsonElement operation, string name, string field, out string value)
        {
            value = ToolFields.Text(operation, name);
            return value.AsSpan().IndexOfAny('\r', '\n') < 0 ? null : ToolErrors.InvalidInput(field, "must be a single line");
        }
    }
}
