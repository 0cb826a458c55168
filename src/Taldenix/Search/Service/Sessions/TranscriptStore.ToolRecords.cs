/*
 * Handles session lifecycle status, the ordered resume list, tool-call results and their
 * projections, saved prompt originals, and context-image bodies. Each handler takes a Call, which
 * supplies the database context, cancellation token, owner lookups and SaveAsync, plus an argument
 * record, and returns a result record. Writes first check revision counters or the transcript tail
 * and throw Fail errors before changing rows, so stale callers are rejected. Recording a tool
 * result advances the session tail and an outbox, then reconciles prompt media. Saving originals
 * checks the visible prompts against the stored node chain before it replaces the original rows.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;

namespace Taldenix.Search.Service.Sessions;

/// <summary>Owns conversation sessions, resumable turns, temporary attachments, and original prompts.</summary>
internal sealed partial class TranscriptStore {
    /// <summary>
    /// Optimistic status update: the caller passes the lifecycle revision it read, and any mismatch
    /// throws a concurrency failure. The revision is bumped only when the status or the stop owner
    /// actually changes, so repeating an identical request writes nothing and returns the current
    /// revision. For example, revision 4 with a new status is saved as 5, and 5 is returned.
    /// </summary>
    private static async Task<LifecycleDto> SetSessionLifecycleAsync(Call call, LifecycleDto args) {
        SessionRow session = await call.OwnerAsync(args.OwnerId, "The conversation does not exist.").ConfigureAwait(false);
        if (session.LifecycleRevision != args.Revision) {
            throw Fail.Concurrency("The session status changed before the write committed.");
        }
        // The project stop owner is kept only for project sessions moving to Resumable. Every
        // other combination of kind and status clears it to null, so it cannot linger once the
        // session leaves that state.
        Guid? stoppedOwner = session.Kind == TranscriptKind.Project && args.Status == TranscriptSessionStatuses.Resumable
            ? args.ProjectStopOwnerId : null;
        if (session.Status != args.Status || session.ProjectStopOwnerId != stoppedOwner) {
            session.Status = args.Status;
            session.ProjectStopOwnerId = stoppedOwner;
            // checked makes an overflow at int.MaxValue throw instead of wrapping to a negative
            // revision.
            session.LifecycleRevision = checked(session.LifecycleRevision + 1);
            await call.SaveAsync().ConfigureAwait(false);
        }
        return new LifecycleDto(session.Id, session.Status, session.LifecycleRevision) { ProjectStopOwnerId = session.ProjectStopOwnerId };
    }
    /// <summary>
    /// Replaces the whole resume list. Each distinct id must resolve through OwnerAsync, which
    /// throws before anything is deleted. Then all existing rows are removed and new rows are
    /// inserted with positions 0..n-1 in argument order. A duplicated id is checked once but
    /// inserted once per occurrence.
    /// </summary>
    private static async Task<NoResult> SaveResumeSessionsAsync(Call call, IdsArguments args) {
        foreach (Guid id in args.Ids.Distinct()) { await call.OwnerAsync(id, "The model conversation was not found.").ConfigureAwait(false); }
        // ExecuteDeleteAsync runs in the database at once and bypasses change tracking. The
        // replacement rows are only written by the SaveAsync below.
        await call.Row<ResumeSessionRow>().ExecuteDeleteAsync(call.Token).ConfigureAwait(false);
        List<ResumeSessionRow> rows = [];
        for (int i = 0; i < args.Ids.Length; i++) { rows.Add(new ResumeSessionRow { SessionId = args.Ids[i], Position = i }); }
        await call.Set<ResumeSessionRow>().AddRangeAsync(rows, call.Token).ConfigureAwait(false);
        await call.SaveAsync().ConfigureAwait(false);
        return new NoResult();
    }
    /// <summary>
    /// Returns session ids in stored Position order, which is the argument order given to
    /// SaveResumeSessionsAsync.
    /// </summary>
    private static async Task<IdList> ReadResumeSessionsAsync(Call call, NoArguments _) => new(await call.Row<ResumeSessionRow>().OrderBy(row => row.Position).Select(row => row.SessionId).AsNoTracking().ToArrayAsync(call.Token).ConfigureAwait(false));
    /// <summary>
    /// Maps session rows to DTOs with a usage summary attached. The output order follows the input
    /// rows.
    /// </summary>
    private static async Task<StoredSessionDto[]> StoredAsync(Call call, IReadOnlyList<SessionRow> rows) {
        Guid[] ids = [.. rows.Select(row => row.Id)];
        // All usage rows for the given sessions are loaded in one query keyed by owner id.
        // ToDictionaryAsync throws if two usage rows share an OwnerId.
        Dictionary<Guid, UsageSummaryRow> usage = await call.Set<UsageSummaryRow>().Where(row => ids.Contains(row.OwnerId)).ToDictionaryAsync(row => row.OwnerId, call.Token).ConfigureAwait(false);
        // A session with a usage row gets it combined with its turn statistics; a session without
        // one gets ZeroSummary.
        return [.. rows.Select(row => { StoredSessionDto d = RowMap.Dto(row); return d with { Summary = RowMap.Dto(usage.GetValueOrDefault(d.Id) is { } value ? UsageStore.WithTurnStatistics(row, value) : ZeroSummary(row)) }; })];
    }
    /// <summary>
    /// Records the results of the tool call that currently ends a session's transcript. It
    /// validates the input and the call's position, checks that every result row belongs to the
    /// call, and enforces a size limit in Augment mode. It then inserts the results, optionally
    /// appends a follow-up node as the new tail, advances the outbox, and picks the next request
    /// state.
    /// </summary>
    private static async Task<RecordedToolResultRows> RecordToolResultAsync(Call call, RecordToolResultArguments args) {
        if (args.Rows.Count == 0) { throw Fail.Invalid("No tool results were supplied."); }
        // A follow-up must carry the same message id as the first result row.
        if (args.FollowUp is not null && args.FollowUp.MessageId != args.Rows[0].MessageId) { throw Fail.Invalid("A successor row must follow the recorded tool result."); }
        NodeRow node = await call.Row<NodeRow>().SingleOrDefaultAsync(row => row.Id == args.Id, call.Token).ConfigureAwait(false) ?? throw Fail.NotFound("The tool call was not found.");
        // A tool call that already has a FollowingNodeId has been answered, so a second recording
        // is refused as a concurrency error instead of adding more results.
        if (node.Role != TranscriptRole.AssistantToolCall || node.FollowingNodeId is not null) { throw Fail.Concurrency("The tool call is no longer the transcript successor."); }
        SessionRow? session = await call.Row<SessionRow>().SingleOrDefaultAsync(row => row.Id == node.SessionId, call.Token).ConfigureAwait(false);
        // There are four guards: the session exists, its tail is this tool call, its lifecycle
        // revision matches the caller's, and the Active flag is set. Status is bit-tested, so
        // Active may be combined with other flags.
        if (session is null || session.TailId != args.Id || session.LifecycleRevision != args.Revision || (session.Status & TranscriptSessionStatuses.Active) == 0) { throw Fail.Concurrency("The session changed before the tool result was recorded."); }
        // With no follow-up the call is final: no successor node is written, the data stays empty
        // and the estimate is 0. Otherwise the follow-up is serialized once and its token estimate
        // is computed once. That estimate is used for both TruncatedStorageBytes and TokenEstimate
        // below.
        bool final = args.FollowUp is null; byte[] data = final ? [] : TranscriptJson.Node(args.FollowUp!); int estimate = final ? 0 : LlmTokenEstimator.Estimate(TranscriptTurns.Estimate(args.FollowUp!));
        List<ToolResultRow> entities = [];
        foreach (TranscriptRowDto dto0 in args.Rows) {
            if (dto0 is not ToolResultRowDto dto) { throw Fail.Invalid("A tool-result command contained a foreign transcript row."); }
            // Each result must copy the tool call's node id, its message id and the session id,
            // and must sit exactly one level deeper. For example, a call at depth 3 requires depth
            // 4.
            if (dto.Id != node.Id || dto.MessageId != node.MessageId || dto.SessionId != session.Id || dto.Depth != node.Depth + 1) { throw Fail.Invalid("A tool result does not refer to the active tool call."); }
            entities.Add((ToolResultRow)RowMap.Entity(dto));
        }
        // Builds the text that replaces the tool call's logical content. Result i uses projection
        // i's content when present, and otherwise its own Result; entries are separated by a blank
        // line. Projections are matched by index, so when supplied they must line up with Rows.
        StringBuilder replacementBuilder = new();
        for (int value = 0; value < args.Rows.Count; value++) {
            if (value > 0) { replacementBuilder.Append("\n\n"); }
            replacementBuilder.Append(TranscriptTurns.AccessibleToolOutput(args.Projections?[value]?.Content ?? RowMap.Dto(entities[value]).Result));
        }
        // Estimates the call payload's tokens after its input is swapped for a placeholder and the
        // joined results are inserted. The value is used only for the size check below.
        int replacementEstimate = LlmTokenEstimator.Estimate(Wire.Text(TranscriptToolResult.ReplaceLogicalContent(
            Wire.Text(RowMap.Bytes(node.PayloadZstd, "llm")), "[Tool input removed after its opaque result was recorded; inspect the opaque result as needed.]",
            TranscriptToolResult.Invocation(RowMap.Bytes(node.PayloadJson, "tool.input")),
            replacementBuilder.ToString())));
        // In Augment mode the rewritten call must stay within 95% of UnidentifiedRowTokenLimit,
        // and 64-bit multiplication avoids overflow. With a limit of 1000, an estimate of 950
        // passes (19000 is not above 19000), while 951 fails (19020 is above 19000).
        if (session.MemoryMode == SessionModes.Augment && (replacementEstimate > args.Mechanics.UnidentifiedRowTokenLimit || replacementEstimate * 20L > (long)args.Mechanics.UnidentifiedRowTokenLimit * 19L)) {
            throw Fail.InputTooLarge(TranscriptTurns.Failure("The tool result plus summary is too large. Try a local model with a larger context window."));
        }
        foreach (ToolResultRow dto in entities) { await call.Set<ToolResultRow>().AddAsync(dto, call.Token).ConfigureAwait(false); }
        // The tool call is flagged as not search-indexed now that results are attached to it.
        node.SearchIndexed = false;
        // The follow-up node takes its identity, role, payload type and timestamps from the DTO.
        // Its depth is forced to one below the tool call, its truncation count and active order
        // start at zero, and it begins unindexed.
        if (args.FollowUp is not null) { await call.Set<NodeRow>().AddAsync(new() { Id = args.FollowUp.Id, MessageId = args.FollowUp.MessageId, SessionId = args.FollowUp.SessionId, PayloadZstd = data, TruncatedStorageBytes = estimate, TokenEstimate = estimate, Role = args.FollowUp.Role, PayloadContentType = args.FollowUp.PayloadContentType, TurnId = args.FollowUp.TurnId, UsageCoverage = args.FollowUp.UsageCoverage, CreatedUtc = args.FollowUp.CreatedUtc, Depth = node.Depth + 1, TruncatedCount = 0, ActiveOrder = 0, SearchIndexed = false }, call.Token).ConfigureAwait(false); }
        if (!final) {
            // The tail moves to the follow-up and is saved before prompt media are reconciled
            // against that node with an empty media list.
            session.TailId = args.FollowUp!.Id; await call.SaveAsync().ConfigureAwait(false);
            await TranscriptStore.PromptMediaReconcileAsync(call, new PromptMediaReconcileArguments(session.Id, args.FollowUp.Id, []), session.MemoryMode).ConfigureAwait(false);
        }
        // The outbox is dequeued only after every check and insert has succeeded, and the second
        // SaveAsync persists all pending rows. The outbox's new Current then decides the next
        // step. Completion starts an assistant request for the follow-up message;
        // ChildToolContinuation starts a child-tool assistant request carrying the child turn;
        // anything else finishes.
        args.Outbox.Dequeue();
        await call.SaveAsync().ConfigureAwait(false);
        State state = args.Outbox.Current switch {
            TranscriptLoopRequest.Completion => new State(TranscriptRequest.Assistant, session.Id, TranscriptTurns.MessageId(args.FollowUp)),
            TranscriptLoopRequest.ChildToolContinuation => new State(TranscriptRequest.ChildToolAssistant, session.Id, TranscriptTurns.MessageId(args.FollowUp), args.Outbox.ChildTurn),
            _ => new State(TranscriptRequest.Finished),
        };
        // For a final call the returned follow-up is null, even though the outbox checkpoint still
        // reflects the dequeue.
        return new RecordedToolResultRows(entities, final ? null : args.FollowUp!, args.Outbox.ToCheckpoint(), state, final);
    }
    /// <summary>
    /// Reads one tool call's results in Position order without tracking, paired with their payload
    /// descriptors.
    /// </summary>
    private static async Task<ToolResultRows> ReadToolResultsAsync(Call call, ToolResultsArguments args) {
        List<ToolResultRow> rows = await call.Set<ToolResultRow>().Where(row => row.NodeId == args.NodeId).OrderBy(row => row.Position).AsNoTracking().ToListAsync(call.Token).ConfigureAwait(false);
        return new(rows, await PayloadsAsync(call, rows).ConfigureAwait(false));
    }
    /// <summary>
    /// Fetches media payload byte totals once for the distinct result ids, and a result without a
    /// total reports 0. Each DTO overlays the chunk list and content type decoded from its row, and
    /// the output order matches the input.
    /// </summary>
    private static async Task<ToolResultPayloadRowDto[]> PayloadsAsync(Call call, IEnumerable<ToolResultRow> results) {
        IReadOnlyDictionary<Guid, long> totals = await ToolResultMediaPayloads.TotalsAsync(call.Data.Database, results.Select(row => row.Id).Distinct(), call.Token).ConfigureAwait(false);
        return [.. results.Select(row => ToolResultChunk.Payload(row) with { PayloadBytes = totals.GetValueOrDefault(row.Id), PayloadChunks = ToolResultChunk.Chunks(row.PayloadZstdChunks, row.PayloadZstdChunkBytes), ContentType = ToolResultChunk.ContentType(row.PayloadContentType) })];
    }
    /// <summary>
    /// Returns result ids across every tool call in the owner session, sorted only by Position.
    /// Results from different calls that share a position have no fixed relative order.
    /// </summary>
    private static async Task<ToolResultIdList> ReadToolResultIdsAsync(Call call, OwnerArguments args) => new(await call.Row<ToolResultRow>().Include(row => row.Node).Where(row => row.Node!.SessionId == args.OwnerId).OrderBy(row => row.Position).Select(row => row.Id).AsNoTracking().ToArrayAsync(call.Token).ConfigureAwait(false));
    /// <summary>
    /// Filtering by the owning session makes a result from another session look the same as a
    /// missing one.
    /// </summary>
    private static async Task<ToolResultRows> ReadToolResultAsync(Call call, ToolResultArguments args) {
        ToolResultRow row = await call.Row<ToolResultRow>().Include(row => row.Node).AsNoTracking().SingleOrDefaultAsync(row => row.Id == args.Id && row.Node!.SessionId == args.OwnerId, call.Token).ConfigureAwait(false) ?? throw Fail.NotFound("The requested tool result was not found.");
        return new([row], await PayloadsAsync(call, [row]).ConfigureAwait(false));
    }
    /// <summary>
    /// Stores at most one projection per (ResultId, Instruction, ValueKind). An existing match is
    /// returned unchanged, and the new payload, provider, model and limit are ignored. Otherwise a
    /// row is created with token estimates for the full and truncated values. A missing value is
    /// stored as an empty array with estimate 0, and the content type defaults to Markdown or
    /// MediaType.Missing.
    /// </summary>
    private static async Task<ToolProjectionRowDto> RecordToolProjectionAsync(Call call, RecordProjectionArguments args) {
        // Both checks run before the lookup: the result must belong to the given node, and the
        // session must resolve through OwnerAsync.
        ToolResultRow result = await call.Row<ToolResultRow>().Include(row => row.Node).AsNoTracking().SingleOrDefaultAsync(row => row.Id == args.ResultId && row.NodeId == args.NodeId, call.Token).ConfigureAwait(false) ?? throw Fail.NotFound("The tool result was not found.");
        SessionRow session = await call.OwnerAsync(args.OwnerId, "The session was not found.").ConfigureAwait(false);
        ToolProjectionRow? row = await call.Row<ToolProjectionRow>().SingleOrDefaultAsync(row => row.ResultId == args.ResultId && row.Instruction == args.Instruction && row.ValueKind == args.Payload.ValueKind, call.Token).ConfigureAwait(false);
        if (row is null) {
            int estimate = args.Payload.Value is { } value ? LlmTokenEstimator.Estimate(RowMap.AccessibleText(value.ValueKind, RowMap.Bytes(value))) : 0;
            await call.Set<ToolProjectionRow>().AddAsync(row = new() { ToolResultId = result.Id, ToolResultNodeId = result.NodeId, ResultId = result.ResultId, SessionId = session.Id, Content = args.Payload.Value?.Value.ToArray() ?? [], TruncatedContent = args.Payload.TruncatedValue?.ToArray() ?? [], Instruction = args.Instruction, Provider = args.Provider, ModelId = args.Model, OutputTokenLimit = args.Limit, ValueKind = args.Payload.ValueKind, TokenEstimate = estimate, TruncatedTokenEstimate = args.Payload.TruncatedValue is { } truncated ? LlmTokenEstimator.Estimate(RowMap.AccessibleText(args.Payload.ValueKind, truncated.ToArray())) : 0, ContentType = args.Payload.Value?.ContentType ?? Taldenix.Search.Service.Sessions.ContentType.Markdown, TruncatedContentType = args.Payload.TruncatedValue?.ContentType ?? MediaType.Missing, CreatedUtc = DateTimeOffset.UtcNow }, call.Token).ConfigureAwait(false);
            await call.SaveAsync().ConfigureAwait(false);
        }
        return RowMap.Dto(row);
    }
    /// <summary>
    /// Returns every projection of one result, ordered by Id.
    /// </summary>
    private static async Task<ProjectionList> ReadToolProjectionsAsync(Call call, IdArguments args) => new((await call.Row<ToolProjectionRow>().Include(row => row.Result!.Node).Where(row => row.ResultId == args.Id).OrderBy(row => row.Id).AsNoTracking().ToArrayAsync(call.Token).ConfigureAwait(false)).Select(RowMap.Dto).ToArray());
    /// <summary>
    /// Returns projections for several results within the owner session, ordered by ResultPosition
    /// and then Id. Requested ids outside the session contribute nothing.
    /// </summary>
    private static async Task<ProjectionList> ReadToolProjectionsOfResultsAsync(Call call, IdsArguments args) => new((await call.Row<ToolProjectionRow>().Include(row => row.Result!.Node).Where(row => row.SessionId == args.OwnerId && args.Ids.Contains(row.ResultId)).OrderBy(row => row.ResultPosition).ThenBy(row => row.Id).AsNoTracking().ToArrayAsync(call.Token).ConfigureAwait(false)).Select(RowMap.Dto).ToArray());
    /// <summary>
    /// Saves image originals and previews for a visible prompt along one of two paths. If the id is
    /// the root of a discovery row with a matching turn, the discovery branch is checked and
    /// spliced into the session's node chain. Otherwise the id must be a user or queued node, and
    /// its originals are replaced after a history check. Both paths save and then reconcile prompt
    /// media for the node.
    /// </summary>
    private static async Task<NoResult> SavePromptOriginalsAsync(Call call, SaveOriginalsArguments args) {
        // When private contexts are prepared, saving is refused unless ImportIs returns true for
        // the account; both null and false refuse.
        if (call.Store.contexts.IsPrivatePrepared && call.Store.ImportIs(call.Account) != true) { throw Fail.Unavailable("Imported prompt originals must be mapped before communication privacy can be saved."); }
        SessionRow session = await call.OwnerAsync(args.OwnerId, "The session message was not found.").ConfigureAwait(false);
        PromptDiscoveryRow? discovery = await call.Row<PromptDiscoveryRow>().SingleOrDefaultAsync(row => row.RootId == args.Id, call.Token).ConfigureAwait(false);
        // The discovery path applies only when the turn id derived from args.Id equals the stored
        // turn. Otherwise control falls through to the ordinary path.
        if (discovery is not null && Wire.TurnId(args.Id) == discovery.Turn) {
            // The session must be a memory-discovery session. Its model settings, deserialized and
            // compacted into a Hashtable, must map discovery.Child to a table whose OwnerId entry
            // equals args.OwnerId.
            if (session.Kind != TranscriptKind.MemoryDiscovery || !((Hashtable)Wire.Compact(JsonSerializer.Deserialize(RowMap.Bytes(session.ModelSettings), JsonContext.Default.JsonElement))[discovery.Child]!)[discovery.OwnerId]!.Equals(args.OwnerId)) { throw Fail.Conflict("The project-discovery prompt and its model conversation do not correspond."); }
            NodeRow session_node = await call.Row<NodeRow>().SingleAsync(node => node.Id == session.TailId, call.Token).ConfigureAwait(false);
            NodeRow transient = await call.Owner(discovery.TransientOwnerId, "The transient project-discovery owner was not found.").ConfigureAwait(false);
            // Memory-context prompts sourced from this discovery root, rather than from a file,
            // are deleted at once.
            await call.Row<MemoryContextPromptRow>().Where(row => row.SessionId == session.Id && !row.SourceIsFile && row.SourceNodeId == discovery.RootId).ExecuteDeleteAsync(call.Token).ConfigureAwait(false);
            List<NodeRow> branch = [];
            // Walks backward from the transient owner's tail through PreviousNodeId. It stops
            // after including the first user node, or at the start of the chain. The list is then
            // reversed to run oldest-first.
            for (Guid? id = transient.TailId; id is { } value; ) { NodeRow row = await call.Row<NodeRow>().SingleAsync(node => node.Id == value, call.Token).ConfigureAwait(false); branch.Add(row); if (row.Kind != NodeKind.User) { id = row.PreviousNodeId; } else { break; } }
            branch.Reverse();
            if (!args.Originals.SequenceEqual(branch.Where(node => node.Kind == NodeKind.User).Skip(1).Select(App.NodeDto))) { throw Fail.Conflict("The project-discovery originals do not match its model branch."); }
            // If output index rows exist for the last branch node, the token figure is the sum of
            // their response estimates; otherwise it is estimated from the discovery content. It
            // must be computed before Content is emptied on the next line.
            int tail = branch.LastOrDefault() is { } replacementTail && await call.Row<OutputIndexRow>().AnyAsync(row => row.NodeId == replacementTail.Id, call.Token).ConfigureAwait(false) ? await call.Row<OutputIndexRow>().Where(row => row.NodeId == replacementTail.Id).SumAsync(row => row.ResponseEstimatedTokens, call.Token).ConfigureAwait(false) : LlmTokenEstimator.Estimate(discovery.Content);
            discovery.Content = [];
            discovery.ResponseEstimatedTokens = tail;
            await call.Set<NodeRow>().AddRangeAsync(branch, call.Token).ConfigureAwait(false);
            // If the session is inactive and its tail node has no next node, the transient node
            // becomes that next node. The session then adopts the transient tail, fork and context
            // estimate, and pending compaction is cleared. Otherwise the existing successor must
            // still exist. PromptEpoch increments in both cases.
            if ((session.Status & TranscriptSessionStatuses.Active) == 0 && session_node.NextNodeId is null) {
                session.NextMessageId = transient.Id; session.TailId = transient.TailId; session.ForkId = discovery.ForkId;
                session_node.NextNodeId = transient.Id; session.ContextTokenEstimate = transient.ContextTokenEstimate; session.PendingCompactionId = null; session.PendingCompactionThroughManualNameTokens = false; session.PromptEpoch++;
            } else {
                NodeRow? next = await call.Row<NodeRow>().SingleOrDefaultAsync(node => node.Id == session_node.NextNodeId, call.Token).ConfigureAwait(false);
                if (next is null) { throw Fail.Concurrency("The transient summary successor changed while saving its visible prompt."); }
                session.PromptEpoch++;
                // The splice links tail to transient to the old successor and drops the root's
                // output index rows. It is skipped when the transient node is already linked, so a
                // repeated save does not relink.
                if (session_node.NextNodeId != transient.Id) {
                    transient.NextNodeId = next.Id; next.PreviousNodeId = transient.Id; session_node.NextNodeId = transient.Id;
                    await call.Row<OutputIndexRow>().Where(row => row.NodeId == discovery.RootId).ExecuteDeleteAsync(call.Token).ConfigureAwait(false);
                }
            }
            discovery.CreatedUtc = DateTimeOffset.UtcNow;
            await call.SaveAsync().ConfigureAwait(false);
            await TranscriptStore.PromptMediaReconcileAsync(call, new PromptMediaReconcileArguments(session.Id, discovery.RootId, []), session.MemoryMode).ConfigureAwait(false);
            return new NoResult();
        }
        // Ordinary path: the id must name a user or queued node of this session.
        NodeRow? node = await call.Node(args.Id, args.OwnerId, session.Id);
        if (node is null || (node.Role != TranscriptRole.User && node.Role != TranscriptRole.Queued)) { throw Fail.Conflict("The visible prompt and its model message do not correspond."); }
        // The history check runs only when the session has a tail and no file-less memory-context
        // prompt is sourced from this node. It walks the whole chain from the tail back to its
        // start, and the user-role nodes, oldest first, must equal the originals.
        if (session.TailId != null && !await call.Set<MemoryContextPromptRow>().AnyAsync(row => row.SessionId == session.Id && !row.SourceIsFile && row.SourceNodeId == args.Id, call.Token).ConfigureAwait(false)) {
            List<NodeRow> branch = [];
            for (Guid? id = session.TailId; id is { } value;) { NodeRow row = await call.Row<NodeRow>().AsNoTracking().SingleAsync(row => row.Id == value, call.Token).ConfigureAwait(false); branch.Add(row); id = row.PreviousNodeId; }
            branch.Reverse();
            List<NodeDto> user = [.. branch.Where(node => node.Role == TranscriptRole.User).Select(App.NodeDto)];
            if (!args.Originals.SequenceEqual(user)) { throw Fail.Conflict("The visible prompts do not match the stored model history."); }
        }
        // Existing originals and context prompts for the node are deleted at once. The arguments'
        // originals are then inserted with their positions, and session.Revision is bumped under
        // checked.
        await call.Row<NodeOriginalRow>().Where(row => row.NodeId == args.Id).ExecuteDeleteAsync(call.Token).ConfigureAwait(false);
        await call.Row<ContextPromptRow>().Where(row => row.NodeId == args.Id).ExecuteDeleteAsync(call.Token).ConfigureAwait(false);
        await call.Set<NodeOriginalRow>().AddRangeAsync(args.Originals.Select(part => new NodeOriginalRow { NodeId = args.Id, Position = part.Pos, OriginalWidth = part.Orig.Width, OriginalHeight = part.Orig.Height, PreviewWidth = part.Prev.Width, PreviewHeight = part.Prev.Height, OriginalPng = part.Orig.Data, PreviewPng = part.Prev.Data }), call.Token).ConfigureAwait(false);
        session.Revision = checked(session.Revision + 1);
        await call.SaveAsync().ConfigureAwait(false);
        await TranscriptStore.PromptMediaReconcileAsync(call, new PromptMediaReconcileArguments(session.Id, args.Id, []), session.MemoryMode).ConfigureAwait(false);
        return new();
    }
    /// <summary>
    /// Returns the distinct node ids within the owner session that have at least one saved
    /// original.
    /// </summary>
    private static async Task<IdList> ReadPromptOriginalUnitsAsync(Call call, OwnerIdsArguments args) => new(await call.Row<NodeOriginalRow>().Where(row => args.Ids.Contains(row.NodeId) && row.Node!.SessionId == args.OwnerId).OrderBy(row => row.NodeId).ThenBy(row => row.Position).Select(row => row.NodeId).Distinct().AsNoTracking().ToArrayAsync(call.Token).ConfigureAwait(false));
    /// <summary>
    /// Returns the originals of the requested nodes ordered by node and position, each with
    /// original and preview dimensions and PNG bytes.
    /// </summary>
    private static async Task<OriginalList> ReadPromptOriginalsAsync(Call call, OwnerIdsArguments args) => new(await call.Row<NodeOriginalRow>().Where(row => args.Ids.Contains(row.NodeId) && row.Node!.SessionId == args.OwnerId).OrderBy(row => row.NodeId).ThenBy(row => row.Position).Select(row => new PromptOriginalDto(row.NodeId, new NodeOriginalDto(row.Position, new MediaDto(row.OriginalWidth, row.OriginalHeight, row.OriginalPng), new MediaDto(row.PreviewWidth, row.PreviewHeight, row.PreviewPng)))).AsNoTracking().ToArrayAsync(call.Token).ConfigureAwait(false));
    /// <summary>
    /// Returns distinct source ids of context media whose Sha was requested. Only Game sessions
    /// with at least one node that is not an export node count.
    /// </summary>
    private static async Task<IdList> ReadContextMediaSourcesAsync(Call call, IdsArguments args) {
        return new(await call.Set<ContextMediaRow>().Where(row => args.Ids.Contains(row.Sha) && row.Session!.Kind == TranscriptKind.Game && row.Session.Nodes.Any(node => node.Kind != NodeKind.ExportNode)).Select(row => row.SourceId).Distinct().AsNoTracking().ToArrayAsync(call.Token).ConfigureAwait(false));
    }
    /// <summary>
    /// Loads file bodies for matching context media. One statement selects each row's SourceOid as
    /// a positional parameter joined by union all. For three rows it reads "SELECT $1 union all
    /// SELECT $2 union all SELECT $3". The returned path strings are then read from disk.
    /// </summary>
    private static async Task<MediaList> ReadContextMediaAsync(Call call, IdsArguments args) {
        List<ContextMediaRow> rows = await call.Set<ContextMediaRow>().Where(row => args.Ids.Contains(row.Sha) && row.Session!.Kind == TranscriptKind.Game && row.Session.Nodes.Any(node => node.Kind != NodeKind.ExportNode)).OrderBy(row => row.SourceId).AsNoTracking().ToListAsync(call.Token).ConfigureAwait(false);
        DbConnection conn = call.Data.Database.GetDbConnection(); DbCommand cmd = conn.CreateCommand();
        try {
            // An empty match returns an empty list before the transaction is touched, and the
            // finally block still disposes the command.
            if (rows.Count == 0) { return new(Array.Empty<byte[]>()); }
            // The raw command is attached to the context's current transaction so that it runs
            // inside it.
            cmd.Transaction = (NpgsqlTransaction)call.Data.Database.CurrentTransaction!.GetDbTransaction();
            StringBuilder sql = new();
            for (int i = 0; i < rows.Count; i++) { _ = sql.Append(i == 0 ? "SELECT " : " union all SELECT ").Append('$').Append(i + 1); }
            cmd.CommandText = sql.ToString();
            foreach (ContextMediaRow row in rows) { cmd.Parameters.Add(new NpgsqlParameter { Value = row.SourceOid }); }
            List<String> paths = [];
            await cmd.PrepareAsync(call.Token).ConfigureAwait(false);
            NpgsqlDataReader reader = await ((NpgsqlCommand)cmd).ExecuteReaderAsync(call.Token).ConfigureAwait(false);
            try {
            while (await reader.ReadAsync(call.Token).ConfigureAwait(false)) {
                // A null value, or fewer returned rows than media rows, throws not found.
                if (reader.IsDBNull(0)) { throw Fail.NotFound("A stored context-image body was not found."); }
                paths.Add(reader.GetString(0));
            }
            } finally { await reader.DisposeAsync().ConfigureAwait(false); }
            if (paths.Count != rows.Count) { throw Fail.NotFound("A stored context-image body was not found."); }
            // Files are read concurrently, and Task.WhenAll returns the bytes in the order of
            // paths. Each read holds a lease on its path key, and await using releases the lease
            // when the read ends.
            return new(await Task.WhenAll(paths.Select(async source => { ArtifactCache cache = await call.Store.contexts.OpenCacheAsync().ConfigureAwait(false); await using KeyGate.Lease lease = await cache.Source.AcquireAsync(FileStatics.Key(source), call.Token).ConfigureAwait(false); return await File.ReadAllBytesAsync(source, call.Token).ConfigureAwait(false); })).ConfigureAwait(false));
        } finally { await cmd.DisposeAsync().ConfigureAwait(false); }
    }
}
