/*
 * Answers one tool call in one of two ways: it lists the calling conversation's background
 * resources and runtime coverage, or it reads retained output from one resource. ExecuteAsync
 * picks the path by whether the input has a resourceKey. A listing is built once as text and JSON
 * units, stored as a cursor state and paged out by the byte budget. A read follows host cursors
 * chunk by chunk and decodes each channel's UTF-8 separately. It stops at the byte limit, at the
 * end of output or at a non-data status, and reports the cursor to resume from.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.DiagnosticResources;

// diagnostic_resources lists the conversation's background resources and runtime coverage, or reads the
// retained output of one readable resource from a cursor or from that resource's earliest retained cursor.
internal sealed class ResourcesTool(DiagnosticsServices services) : IAgentToolHandler
{
    /// <summary>
    /// Every host call goes through this: session queries, refusals, cursor resume and cursor
    /// continuation.
    /// </summary>
    private readonly DiagnosticsServices q = services;

    /// <summary>
    /// Matches gives only process, worker and native their own filter; "all" and any other string
    /// keep every key.
    /// </summary>
    public static IReadOnlyList<string> Kinds { get; } = ["all", "process", "worker", "native"];

    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input,
        AgentToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // NUL rejection runs before the branch, so both the listing and the read path are covered
        // by this one check.
        if (ToolInputRules.RejectNul(input) is { } nul)
            return q.Refuse(context, "background resources", nul);
        // A resourceKey selects output; otherwise the tool lists.
        return input.TryGetProperty("resourceKey", out _)
            ? await ReadAsync(input, ResourceKeys.Parse(input.GetProperty("resourceKey")), context, cancellationToken)
                .ConfigureAwait(false)
            : await ListAsync(input, context, cancellationToken).ConfigureAwait(false);
    }

    // A core worker's output is visible to the conversation that originated it: a worker-distributed run
    // spans several sessions whose resources all share one run id and kind, so the run id alone would widen
    // one conversation's listing across its siblings.
    private static bool Owns(ConversationOwner caller, BackgroundResourceSnapshot resource)
        => resource.Owner.Conversation == caller
            || resource.Key is CoreWorkerKey && resource.OriginatingSessionId is { } origin && origin == caller.Id;

    /// <summary>
    /// The default arm returns true, so a kind outside the three named ones filters nothing out.
    /// </summary>
    private static bool Matches(string kind, BackgroundResourceKey key)
        => kind switch
        {
            "process" => key is CoreProcessKey,
            "worker" => key is CoreWorkerKey,
            "native" => key is NativeResourceKey,
            _ => true
        };

    /// <summary>
    /// Text is the one-line form measured against the page budget, and Entry is the JSON form.
    /// IsCoverage sends the unit to the coverage array instead of the resources array.
    /// </summary>
    private sealed record ResourceUnit(string Text, JsonObject Entry, bool IsCoverage);
    /// <summary>
    /// Holds the listing as it stood when the first page was built, so later pages neither re-query
    /// nor reorder it. Next is the index of the first unit not yet returned.
    /// </summary>
    private sealed record ResourcesCursor(long Revision, IReadOnlyList<ResourceUnit> Units, int Next) : ICursorState
    {
        /// <summary>
        /// Sums each unit's text length and serialized JSON length, in characters, as the size
        /// estimate. A with-expression copies this value rather than recomputing it, which is
        /// correct because Units does not change.
        /// </summary>
        public long EstimatedBytes { get; } = CursorStateSize.Estimate(
            Units.Sum(unit => (long)unit.Text.Length + unit.Entry.ToJsonString().Length),
            Units.Count);
    }

    private async Task<AgentToolResult> ListAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        // A missing kind means "all", and the subject text names the kind only when it filters.
        var kind = ToolFields.OptionalText(input, "kind") ?? "all";
        var page = PageRequest.Read(input);
        var subject = kind == "all" ? "background resources" : $"background resources of kind {kind}";
        // Stored listings are found under the caller, this tool's name and a hash of the whole
        // input.
        var key = new CursorKey(context.Owner, "diagnostic_resources", CursorQuery.Hash(input));
        // A non-null result is a cursor that could not be resumed. A null cursor after this means
        // a first page, which must build the snapshot.
        if (q.Resume(page, key, out ResourcesCursor? cursor) is { } invalid)
            return q.Refuse(context, subject, invalid);
        if (cursor is null)
        {
            var set = await q.Sessions.ListBackgroundResourcesAsync(
                DiagnosticsServices.SessionOf(context), cancellationToken).ConfigureAwait(false);
            // Owned resources that pass the kind filter come first, then coverage. Coverage with
            // no conversation owner is shown to every caller. For example, 2 resources and 3
            // coverage entries become units 0–1 as resources and units 2–4 as coverage.
            cursor = new ResourcesCursor(set.Revision,
            [
                .. set.Resources
                    .Where(resource => Owns(context.Owner, resource) && Matches(kind, resource.Key))
                    .Select(Unit),
                .. set.Coverage
                    .Where(coverage => coverage.Owner.Conversation is null
                        || coverage.Owner.Conversation == context.Owner)
                    .Select(Unit)
            ], 0);
        }
        // The builder enforces the page's byte budget; TryAddUnit returns false once the next
        // unit's text would not fit.
        var builder = new ToolResultBuilder(q.Implementation, context.AvailableTools, subject, page.MaxBytes);
        builder.Data["revision"] = cursor.Revision;
        var resources = new JsonArray();
        var coverage = new JsonArray();
        // i starts where the previous page stopped; it ends as the index of the first unit this
        // page did not take.
        var i = cursor.Next;
        // The post-increment advances i before the add, so i - 1 refers back to the same unit.
        // DeepClone is needed because a JsonNode can have only one parent, and the stored entry
        // must stay in the cursor.
        while (i < cursor.Units.Count && builder.TryAddUnit(cursor.Units[i].Text))
            (cursor.Units[i++].IsCoverage ? coverage : resources).Add(cursor.Units[i - 1].Entry.DeepClone());
        builder.Data["resources"] = resources;
        builder.Data["coverage"] = coverage;
        // Tests the whole snapshot, not this page, so a listing with no resources and only
        // coverage repeats this line on every page.
        if (!cursor.Units.Any(unit => !unit.IsCoverage))
        {
            // Coverage units are the runtime contract, not a substitute for a missing resource list.
            builder.AddLine("No background resource belongs to this conversation.");
        }
        // next reads the remaining units as the same listing.
        if (i < cursor.Units.Count)
            q.Continue(builder, key, cursor with { Next = i });
        return builder.Build();
    }

    /// <summary>
    /// Rechecks ownership against a fresh listing. A key that does not exist and a key owned by
    /// another conversation get the same Missing refusal.
    /// </summary>
    private async Task<AgentToolResult> ReadAsync(
        JsonElement input, BackgroundResourceKey key, AgentToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var id = ResourceKeys.Text(key);
        var page = PageRequest.Read(input);
        var set = await q.Sessions.ListBackgroundResourcesAsync(
            DiagnosticsServices.SessionOf(context), cancellationToken).ConfigureAwait(false);
        if (!set.Resources.Any(resource => resource.Key == key && Owns(context.Owner, resource)))
            return q.Refuse(context, id, ToolErrors.Missing(id));
        var output = new OutputText();
        var cursor = page.Cursor;
        // nextCursor starts as the request's cursor, which may be null; the loop replaces it
        // before any return.
        string? nextCursor = cursor, earliest = null, diagnostic = null;
        long bytes = 0;
        var gap = false;
        var closed = false;
        var truncated = false;
        // The loop body always runs at least once, so this initial value is always overwritten.
        var lastStatus = BackgroundOutputStatus.NoData;
        while (true)
        {
            var read = await q.Sessions.ReadBackgroundOutputAsync(key, cursor, cancellationToken)
                .ConfigureAwait(false);
            lastStatus = read.Status;
            // Keeps the last earliest cursor the host reported when a later read omits one.
            earliest = read.EarliestCursor ?? earliest;
            // closed and diagnostic describe only the final read, not the earlier ones.
            closed = read.Closed;
            diagnostic = read.Diagnostic;
            // A gap adds no output. The loop jumps to the next retained cursor, or stops there if
            // the host gives none.
            if (read.Status == BackgroundOutputStatus.Gap)
            {
                gap = true;
                nextCursor = read.NextCursor;
                if (read.NextCursor is null)
                    break;
                cursor = read.NextCursor;
                continue;
            }
            // Unsupported output has nothing to resume, so no next cursor is reported.
            if (read.Status == BackgroundOutputStatus.Unsupported)
            {
                nextCursor = null;
                break;
            }
            // NoData, Unavailable or an empty chunk ends the read. Falling back to the current
            // cursor lets a later call poll the same position again.
            if (read.Status != BackgroundOutputStatus.Data || read.Data.Length == 0)
            {
                nextCursor = read.NextCursor ?? cursor;
                break;
            }
            // Output bytes obey one limit. A chunk that would exceed it after earlier output is withheld
            // whole and the next cursor reads that same chunk, so reading on continues with neither loss
            // nor repetition. This loop reads no further chunk once a byte is withheld.
            if (bytes > 0 && bytes + read.Data.Length > page.MaxBytes)
            {
                nextCursor = cursor;
                truncated = true;
                break;
            }
            output.Append(read.Channel, read.Data.Span);
            bytes += read.Data.Length;
            nextCursor = read.NextCursor;
            // A null next cursor from the host ends the output for this read.
            if (read.NextCursor is null)
                break;
            cursor = read.NextCursor;
        }
        // Finish flushes every channel's decoder, so bytes still pending at the end become
        // replacement characters rather than vanishing.
        var chunks = output.Finish();
        var builder = new ToolResultBuilder(q.Implementation, context.AvailableTools, id, page.MaxBytes);
        // The JSON data mirrors the text lines below. Null cursors and a null diagnostic are
        // stored as JSON null.
        builder.Data["resourceKey"] = ResourceKeys.Json(key);
        builder.Data["output"] = new JsonArray(chunks.Select(entry => (JsonNode)new JsonObject
        {
            ["channel"] = Channel(entry.Channel),
            ["text"] = entry.Text
        }).ToArray());
        builder.Data["bytes"] = bytes;
        builder.Data["gap"] = gap;
        builder.Data["closed"] = closed;
        builder.Data["nextCursor"] = nextCursor;
        builder.Data["earliestCursor"] = earliest;
        builder.Data["lastStatus"] = Status(lastStatus);
        builder.Data["diagnostic"] = diagnostic;
        // The invariant culture keeps the byte count's digits the same across host locales.
        builder.AddLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Output of {id}: {bytes} bytes; last read {Status(lastStatus)}; closed: {(closed ? "true" : "false")}; gap: {(gap ? "true" : "false")}."));
        builder.AddLine($"Next cursor: {nextCursor ?? "none"}. Earliest cursor: {earliest ?? "none"}.");
        if (diagnostic is { } note)
            builder.AddLine($"Host note: {note}");
        if (gap)
            builder.AddLine("Gap: output between the cursor and the next retained output is no longer retained.");
        foreach (var (channel, text) in chunks)
            builder.AddLine($"[{Channel(channel)}]\n{text}");
        if (chunks.Count == 0)
            builder.AddLine("No output was read.");
        // Unsupported is checked first, then Unavailable. A truncated read always ends on a Data
        // status, so the third branch is reached only by a limit stop. A Unavailable status keeps
        // the output read before it and marks the result Partial.
        if (lastStatus == BackgroundOutputStatus.Unsupported)
            builder.Diagnostic = ToolErrors.Unsupported(diagnostic ?? "this resource has no readable output");
        else if (lastStatus == BackgroundOutputStatus.Unavailable)
            builder.Diagnostic = ToolErrors.IoFailure(id,
                diagnostic ?? "the host cannot read its output now") with { Status = ToolStatus.Partial };
        else if (truncated)
        {
            // A hard limit withheld a chunk; the continuation reads it next.
            builder.Continuation = nextCursor;
            builder.Truncated = true;
            builder.IncompleteReason = IncompleteReason.PageBudget;
            builder.Diagnostic = ToolErrors.OutputLimit();
        }
        return builder.Build();
    }

    /// <summary>
    /// Any channel value not named here is labelled "provider".
    /// </summary>
    private static string Channel(BackgroundOutputChannel channel) => channel switch
    {
        BackgroundOutputChannel.Stdout => "stdout",
        BackgroundOutputChannel.Stderr => "stderr",
        BackgroundOutputChannel.Combined => "combined",
        _ => "provider"
    };

    /// <summary>
    /// Unsupported has no arm of its own; it and any unnamed status fall to "unsupported".
    /// </summary>
    private static string Status(BackgroundOutputStatus status) => status switch
    {
        BackgroundOutputStatus.Data => "data",
        BackgroundOutputStatus.NoData => "no-data",
        BackgroundOutputStatus.Gap => "gap",
        BackgroundOutputStatus.Unavailable => "unavailable",
        _ => "unsupported"
    };

    /// <summary>
    /// Builds the one-line summary and the JSON entry from the same snapshot. The line appends
    /// optional parts only when present, while the JSON keeps every key, with null values. A sample
    /// line: &lt;key&gt;: &lt;kind&gt; "&lt;label&gt;" running, process id 42; output supported,
    /// stop supported, terminal unknown.
    /// </summary>
    private static ResourceUnit Unit(BackgroundResourceSnapshot resource)
    {
        var text = new System.Text.StringBuilder(ResourceKeys.Text(resource.Key))
            .Append(": ").Append(resource.Kind).Append(" \"").Append(resource.Label).Append("\" ")
            .Append(State(resource.State));
        if (resource.Started is { } started)
            text.Append(", started ").Append(DiagnosticsJson.Time(started));
        if (resource.Ended is { } ended)
            text.Append(", ended ").Append(DiagnosticsJson.Time(ended));
        if (resource.OsProcessId is { } processId)
            text.Append(", process id ").Append(processId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (resource.ExitCode is { } exit)
            text.Append(", exit code ").Append(exit.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The "D" format writes 32 hex digits in hyphenated groups, the same form the JSON runId
        // uses.
        if (resource.Owner.RunId is { } run)
            text.Append(", run ").Append(run.ToString("D"));
        if (resource.Owner.PluginId is { } plugin)
            text.Append(", plugin ").Append(plugin);
        if (resource.Parent is { } parent)
            text.Append(", under ").Append(ResourceKeys.Text(parent));
        text.Append("; output ").Append(Support(resource.Support.Output))
            .Append(", stop ").Append(Support(resource.Support.Stop))
            .Append(", terminal ").Append(Support(resource.Support.Terminal));
        if (resource.Support.Diagnostic is { } note)
            text.Append(" (").Append(note).Append(')');
        var entry = new JsonObject
        {
            ["resourceKey"] = ResourceKeys.Json(resource.Key),
            ["kind"] = resource.Kind,
            ["label"] = resource.Label,
            ["state"] = State(resource.State),
            ["started"] = DiagnosticsJson.Time(resource.Started),
            ["ended"] = DiagnosticsJson.Time(resource.Ended),
            ["osProcessId"] = resource.OsProcessId,
            ["exitCode"] = resource.ExitCode,
            ["runId"] = resource.Owner.RunId?.ToString("D"),
            ["pluginId"] = resource.Owner.PluginId,
            ["parentKey"] = resource.Parent is null ? null : ResourceKeys.Json(resource.Parent),
            ["support"] = new JsonObject
            {
                ["output"] = Support(resource.Support.Output),
                ["stop"] = Support(resource.Support.Stop),
                ["terminal"] = Support(resource.Support.Terminal),
                ["diagnostic"] = resource.Support.Diagnostic
            }
        };
        return new(text.ToString(), entry, false);
    }

    /// <summary>
    /// Coverage units set IsCoverage to true, so listings route them into the coverage array.
    /// </summary>
    private static ResourceUnit Unit(BackgroundCoverage coverage)
        => new(
            $"Backend {coverage.Backend}: {Support(coverage.Support)}"
                + (coverage.Diagnostic is { } note ? " (" + note + ")" : string.Empty),
            new JsonObject
            {
                ["backend"] = coverage.Backend,
                ["support"] = Support(coverage.Support),
                ["diagnostic"] = coverage.Diagnostic
            },
            true);

    /// <summary>
    /// Any state value not named here is reported as "unknown".
    /// </summary>
    private static string State(BackgroundResourceState state) => state switch
    {
        BackgroundResourceState.Starting => "starting",
        BackgroundResourceState.Running => "running",
        BackgroundResourceState.StopRequested => "stop-requested",
        BackgroundResourceState.Ended => "ended",
        _ => "unknown"
    };

    /// <summary>
    /// Any support value other than supported or unsupported is reported as "unknown".
    /// </summary>
    private static string Support(OperationSupport support) => support switch
    {
        OperationSupport.Supported => "supported",
        OperationSupport.Unsupported => "unsupported",
        _ => "unknown"
    };

    /// <summary>
    /// Collects decoded output as runs of consecutive same-channel chunks, keeping the order in
    /// which channels interleave. For example, the chunks stdout, stdout, stderr, stdout give three
    /// entries.
    /// </summary>
    private sealed class OutputText
    {
        private readonly Dictionary<BackgroundOutputChannel, System.Text.Decoder> decoders = [];
        private readonly List<(BackgroundOutputChannel Channel, System.Text.StringBuilder Text)> entries = [];

        // Each channel keeps its own decoder, so a chunk's pending multi-byte bytes complete with its own
        // channel's next chunk, never a neighbour's.
        public void Append(BackgroundOutputChannel channel, ReadOnlySpan<byte> bytes)
        {
            // A decoder is created the first time a channel appears and is kept for the rest of
            // the read.
            if (!decoders.TryGetValue(channel, out var decoder))
                decoders[channel] = decoder = System.Text.Encoding.UTF8.GetDecoder();
            // With flush false, an incomplete trailing sequence stays inside the decoder, and only
            // whole characters are counted and written.
            var characters = new char[decoder.GetCharCount(bytes, flush: false)];
            var count = decoder.GetChars(bytes, characters, flush: false);
            Entry(channel).Append(characters, 0, count);
        }

        /// <summary>
        /// Must be called once, after the last Append; it flushes the decoders and turns each
        /// builder into a string.
        /// </summary>
        public IReadOnlyList<(BackgroundOutputChannel Channel, string Text)> Finish()
        {
            foreach (var (channel, decoder) in decoders)
            {
                // Decoding an empty span with flush true emits only what the decoder still holds.
                var characters = new char[decoder.GetCharCount([], flush: true)];
                var count = decoder.GetChars([], characters, flush: true);
                // A partial final sequence is flushed to the channel's last entry and becomes U+FFFD.
                if (count > 0)
                    entries.Last(entry => entry.Channel == channel).Text.Append(characters, 0, count);
            }
            var result = new List<(BackgroundOutputChannel, string)>();
            result.AddRange(entries.Select(entry => (entry.Channel, entry.Text.ToString())));
            return result;
        }

        /// <summary>
        /// A new entry starts whenever the channel differs from the most recent one, so chunks are
        /// merged only when they are adjacent.
        /// </summary>
        private System.Text.StringBuilder Entry(BackgroundOutputChannel channel)
        {
            if (entries.Count == 0 || entries[^1].Channel != channel)
                entries.Add((channel, new()));
            return entries[^1].Text;
        }
    }
}
