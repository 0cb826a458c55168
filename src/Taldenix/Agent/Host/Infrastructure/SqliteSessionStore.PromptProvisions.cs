/*
 * Reads and writes one owner's session data through Entity Framework Core over SQLite: queued
 * input, stored responses and tool results, transcripts, prompt-restoration evidence,
 * peer-operation publication, history clearing, saved prompt originals and owner deletion. Each
 * public method opens its own data access, either through the store's lease, read and data helpers
 * or through a fresh context from `contexts`. Writes run inside `Mutate` and call
 * `SaveChangesAsync` before returning. Most queries are scoped by the store's `owner.Id` field,
 * and private helpers compose `IQueryable` filters so that related rows load in a few batched
 * queries. The prompt-evidence methods expect a fixed order: read the plan, confirm the restore,
 * then record the materialized content.
 */
using System.Data.Common;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Marks pending queue rows of this owner as discarded and removes them from the queue. A null
    /// `promptId` targets every pending row, and a value targets only that prompt. Rows whose
    /// prompt already has an answer, cancellation or steer delivery are left alone. The method
    /// returns true even when nothing matched.
    /// </summary>
    public async Task<bool> DiscardPendingInputAsync(
        IInputQueueOwner session,
        Guid? promptId,
        ContextProvisionOmission omission,
        CancellationToken cancellationToken = default)
    {
        // The lease is disposed when the method returns. This method calls no `SaveChangesAsync`
        // itself.
        await using var lease = await OpenLeaseAsync(cancellationToken).ConfigureAwait(false);
        var data = lease.Data;
        // The `Any` subquery runs inside the same SQL statement, so a prompt that has been
        // answered, cancelled or steered is never discarded, even while its queue row is still
        // Pending.
        var rows = await data.PromptQueue.Where(row =>
            row.OwnerId == owner.Id &&
            row.State == PromptQueueState.Pending &&
            (promptId == null || row.PromptId == promptId) &&
            !data.InputDeliveries.Any(input => input.Id == row.PromptId &&
                (input.Kind == InputDeliveryKind.HumanAnswer ||
                 input.Kind == InputDeliveryKind.PeerAnswer ||
                 input.Kind == InputDeliveryKind.Cancellation ||
                 input.Kind == InputDeliveryKind.Steer)))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var row in rows)
        {
            // Loads the input delivery row for this prompt, so its flags can be set and its stored
            // bytes handed to the retention release.
            var input = await RequiredInputAsync(
                data, owner, row.PromptId, cancellationToken).ConfigureAwait(false);
            // The discard flag and diagnostic are set on the tracked input before its bytes are
            // released with the caller's omission policy.
            input.Discarded = true;
            input.Diagnostic = "Pending input explicitly discarded.";
            await ReleaseInputBytesAsync(
                data, input, omission, cancellationToken).ConfigureAwait(false);
            // Only the queue row is removed here. The input delivery stays as a discarded record.
            data.PromptQueue.Remove(row);
        }
        // The revision rises once per call, not once per row. For example, discarding three rows
        // moves it from 7 to 8, and discarding none leaves it unchanged.
        if (rows.Count > 0) session.QueueRevision++;
        return true;
    }
    /// <summary>
    /// Returns responses of the given runs in creation order, with ties broken by row id so the
    /// order is stable. The inner join drops any response whose chat message row is missing.
    /// </summary>
    public Task<IReadOnlyList<StoredResponse>> ResponsesForRunsAsync(
        IReadOnlyCollection<Guid> runIds,
        CancellationToken cancellationToken = default) => RunRead(async data =>
    {
        // Duplicate run ids are removed before they are inlined into the SQL `IN` list.
        var ids = runIds.Distinct().ToArray();
        var rows = await (
                from response in data.ModelResponses
                join message in data.Messages on response.ChatMessageId equals message.Id
                where response.OwnerId == owner.Id && ids.Contains(response.RunId)
                orderby response.CreatedAt, response.Id
                select new { Response = response, Message = message })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Each joined pair is decoded by the row codec into a `StoredResponse` for this owner.
        return rows.Select(row => SessionRowCodec.ReadResponse(
            row.Response, row.Message, owner)).ToArray();
    });

    /// <summary>
    /// Passes the owner and run filter as an unexecuted query of ids, so `ToolResultPayloads`
    /// composes it into a single SQL statement.
    /// </summary>
    public Task<IReadOnlyList<StoredToolResult>> ToolResultsForRunsAsync(
        IReadOnlyCollection<Guid> runIds, CancellationToken cancellationToken = default) => RunRead(
        async data =>
        {
            var ids = runIds.Distinct().ToArray();
            return await ToolResultPayloads(data, data.ToolResults.Where(row =>
                    row.OwnerId == owner.Id && ids.Contains(row.RunId))
                .Select(row => row.ToolResultId), cancellationToken).ConfigureAwait(false);
        });

    /// <summary>
    /// Same join and ordering as `ResponsesForRunsAsync`, but selects by response id. It backs both
    /// `ResponsesByIdsAsync` and the transcript read.
    /// </summary>
    private async Task<IReadOnlyList<StoredResponse>> Responses(
        AgentDbContext data, IReadOnlyCollection<Guid> responseIds,
        CancellationToken cancellationToken)
    {
        var ids = responseIds.Distinct().ToArray();
        var rows = await (
                from response in data.ModelResponses
                join message in data.Messages on response.ChatMessageId equals message.Id
                where response.OwnerId == owner.Id && ids.Contains(response.ModelResponseId)
                orderby response.CreatedAt, response.Id
                select new { Response = response, Message = message })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows.Select(row => SessionRowCodec.ReadResponse(
            row.Response, row.Message, owner)).ToArray();
    }

    /// <summary>
    /// Ids are not deduplicated here. `Contains` matches each row once, however many times an id
    /// repeats.
    /// </summary>
    private async Task<IReadOnlyList<StoredToolResult>> ToolResults(
        AgentDbContext data, IReadOnlyCollection<Guid> toolIds,
        CancellationToken cancellationToken)
    {
        return await ToolResultPayloads(data, data.ToolResults.Where(row =>
                row.OwnerId == owner.Id && toolIds.Contains(row.ToolResultId))
            .Select(row => row.ToolResultId), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The outer query has no owner filter of its own. Ownership comes entirely from the `ids`
    /// query supplied by callers, so callers must scope it.
    /// </summary>
    private async Task<IReadOnlyList<StoredToolResult>> ToolResultPayloads(
        AgentDbContext data, IQueryable<Guid> ids, CancellationToken cancellationToken)
    {
        // The payload text is the text of the payload's root node. It stays null when the result
        // has no payload or the root node is absent, because `FirstOrDefault` yields null.
        var rows = await data.ToolResults.Where(row => ids.Contains(row.ToolResultId))
            .Select(row => new { Result = row, Payload = row.Payload != null
                ? data.ContentPayloads.Where(node => node.Id == row.Payload.TextRootNodeId)
                    .Select(node => node.Text).FirstOrDefault() : null })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows.Select(row => SessionRowCodec.ReadToolResult(
            row.Result, row.Payload, owner)).ToArray();
    }

    /// <summary>
    /// `ToDictionary` throws if two returned responses share a `ModelResponseId`. A fault in the
    /// inner task surfaces through `task.Result` wrapped in an `AggregateException`.
    /// </summary>
    public Task<IReadOnlyDictionary<Guid, StoredResponse>> ResponsesByIdsAsync(
        IReadOnlyCollection<Guid> responseIds, CancellationToken cancellationToken = default)
            => RunRead(data => Responses(data, responseIds, cancellationToken)
                .ContinueWith(task => (IReadOnlyDictionary<Guid, StoredResponse>)task.Result
                    .ToDictionary(response => response.ModelResponseId), cancellationToken));

    /// <summary>
    /// Tool-result counterpart of `ResponsesByIdsAsync`, keyed by `ToolResultId` and subject to the
    /// same duplicate-key rule.
    /// </summary>
    public Task<IReadOnlyDictionary<Guid, StoredToolResult>> ToolResultsByIdsAsync(
        IReadOnlyCollection<Guid> toolIds, CancellationToken cancellationToken = default)
            => RunRead(data => ToolResults(data, toolIds, cancellationToken)
                .ContinueWith(task => (IReadOnlyDictionary<Guid, StoredToolResult>)task.Result
                    .ToDictionary(result => result.ToolResultId), cancellationToken));

    /// <summary>
    /// Loads this owner's history nodes, then fetches their responses, tool results, attachment
    /// previews and human and peer questions in batches, and combines them per node in creation
    /// order.
    /// </summary>
    public async Task<IReadOnlyList<StoredTranscriptEntry>> TranscriptAsync(
        bool includeArchived,
        CancellationToken cancellationToken = default)
    {
        var data = await OpenReadAsync(cancellationToken).ConfigureAwait(false);
        // With `includeArchived` false, archived nodes are skipped. Ordering by creation time and
        // then id keeps nodes with equal timestamps in a stable order.
        var rows = await data.HistoryNodes
            .Where(row => row.OwnerId == owner.Id
                && (includeArchived || !row.Archived))
            .OrderBy(row => row.CreatedAt)
            .ThenBy(row => row.Id)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Only nodes that carry a response id or tool-result id contribute keys. Duplicates are
        // dropped so each related row is fetched once.
        var responseIds = rows.Where(row => row.ResponseId.HasValue)
            .Select(row => row.ResponseId!.Value).Distinct().ToArray();
        var toolIds = rows.Where(row => row.ToolResultId.HasValue)
            .Select(row => row.ToolResultId!.Value).Distinct().ToArray();
        var responses = await Responses(data, responseIds, cancellationToken).ContinueWith(
            task => task.Result.ToDictionary(row => row.ModelResponseId), cancellationToken).ConfigureAwait(false);
        var results = await ToolResults(data, toolIds, cancellationToken).ContinueWith(
            task => task.Result.ToDictionary(row => row.ToolResultId), cancellationToken).ConfigureAwait(false);
        var nodeIds = rows.Select(row => row.Id).ToArray();
        // Previews are matched to history nodes by `OwnerId` and owner kind 4, and sorted by role
        // and then ordinal. The lookup yields an empty sequence for nodes without previews.
        var previews = (await data.AttachmentPreviews
            .Where(row => row.OwnerKind == 4 && nodeIds.Contains(row.OwnerId))
            .OrderBy(row => row.Role).ThenBy(row => row.OrdinalPosition)
            .ToListAsync(cancellationToken).ConfigureAwait(false))
            .ToLookup(row => row.OwnerId);
        // Question lookups receive both the response ids and the tool-result ids collected above.
        var questions = await HumanQuestions(data,
            await HumanRequestIds(data, (ResponseIds: responseIds,
                ToolResultIds: toolIds)), cancellationToken).ConfigureAwait(false);
        var peerQuestions = await PeerQuestions(data,
            await PeerRequestIds(data, (ResponseIds: responseIds,
                ToolResultIds: toolIds)), cancellationToken).ConfigureAwait(false);
        // The dictionary indexers throw `KeyNotFoundException` if a node references a response or
        // tool result that the batch queries did not return, for example a response whose message
        // row is missing.
        return rows.Select(row => SessionRowCodec.ReadTranscriptEntry(
                row,
                row.ResponseId.HasValue ? responses[row.ResponseId.Value] : null,
                row.ToolResultId.HasValue ? results[row.ToolResultId.Value] : null,
                previews[row.Id].ToArray(),
                questions,
                peerQuestions))
            .ToArray();
    }

    /// <summary>
    /// Like `TranscriptAsync` but produces `ChatMessage` values. Only tool results are joined, and
    /// question lookups get an empty response-id list.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessage>> MessagesAsync(
        bool includeArchived,
        CancellationToken cancellationToken = default)
    {
        var data = await OpenReadAsync(cancellationToken).ConfigureAwait(false);
        var rows = await data.HistoryNodes.Where(row => row.OwnerId == owner.Id
                && (includeArchived || !row.Archived))
            .OrderBy(row => row.CreatedAt).ThenBy(row => row.Id).ToListAsync(cancellationToken);
        var toolIds = rows.Where(row => row.ToolResultId.HasValue).Select(row => row.ToolResultId!.Value).ToArray();
        // Inlines the payload lookup instead of calling `ToolResultPayloads`, and keys the results
        // by tool-result id for lookup per node.
        var results = await data.ToolResults.Where(row => toolIds.Contains(row.ToolResultId))
            .Select(row => new { Result = row, Payload = row.Payload != null
                ? data.ContentPayloads.Where(node => node.Id == row.Payload.TextRootNodeId).Select(node => node.Text).FirstOrDefault() : null })
            .ToDictionaryAsync(row => row.Result.ToolResultId, row => (row.Result, row.Payload), cancellationToken);
        var nodeIds = rows.Select(row => row.Id).ToArray();
        // Preview selection matches `TranscriptAsync`: owner kind 4, node ids, ordered by role and
        // then ordinal.
        var previews = (await data.AttachmentPreviews.Where(row => row.OwnerKind == 4 && nodeIds.Contains(row.OwnerId))
            .OrderBy(row => row.Role).ThenBy(row => row.OrdinalPosition).ToListAsync(cancellationToken)).ToLookup(row => row.OwnerId);
        var questions = await HumanQuestions(data, await HumanRequestIds(
            data, (ResponseIds: [], ToolResultIds: toolIds)), cancellationToken).ConfigureAwait(false);
        var peerQuestions = await PeerQuestions(data, await PeerRequestIds(
            data, (ResponseIds: [], ToolResultIds: toolIds)), cancellationToken).ConfigureAwait(false);
        // A node that names a tool result with no loaded row throws `InvalidDataException`. Nodes
        // without a tool result pass null. The codec's message is copied with `with` to attach
        // that node's previews.
        return rows.Select(row => SessionRowCodec.ToMessage(row,
        row.ToolResultId is Guid toolId
            ? results.TryGetValue(toolId, out var result) ? result
                : throw new InvalidDataException($"Tool result {toolId:D} has no stored payload.")
            : ((ToolResultRow, string)?)null,
        questions,
        peerQuestions) with
        { Previews = Array.AsReadOnly(previews[row.Id].ToArray()) }).ToArray();
    }

    /// <summary>
    /// Builds the data for restoring a prompt: the committed prompt id, the newest saved original
    /// and the newest provision record that matches it.
    /// </summary>
    public async Task<ContextProvisionRestorePlan> PromptRestorePlanAsync(
        Guid lastPromptContextId,
        Guid legacyOriginalContextId,
        CancellationToken cancellationToken = default)
    {
        // The candidate lookup uses a read connection, and the rest of the plan is read through
        // `OpenDataAsync`.
        var reader = await OpenReadAsync(cancellationToken).ConfigureAwait(false);
        // Candidate prompts are user-side history nodes in the last prompt context, meaning nodes
        // that are neither a response nor a tool result. The last element of the result, ordered
        // by creation time and id, is taken as the committed one; with none, the lookup falls back
        // to the legacy context id.
        var committedPromptIds = await reader.HistoryNodes.Where(node =>
            node.OwnerId == owner.Id && node.ExecutionContextId == lastPromptContextId &&
            !node.Archived && node.ResponseId == null && node.ToolResultId == null)
            .OrderBy(node => node.CreatedAt).ThenBy(node => node.Id)
            .Select(node => node.ContentPayloadId).ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        // An empty candidate list gives a null committed id, which switches both lookups below to
        // their fallback conditions.
        var committedPromptId = committedPromptIds.Length == 0
            ? (Guid?)null : committedPromptIds[^1];
        var data = await OpenDataAsync(cancellationToken).ConfigureAwait(false);
        // With a committed prompt, originals match by prompt payload id. Otherwise they match by
        // the legacy context id. Only the newest row is kept.
        var originals = await data.ContextPromptOriginals.Where(row =>
            row.OwnerId == owner.Id && (committedPromptId == null
                ? row.ContextId == legacyOriginalContextId
                : row.PromptPayloadId == committedPromptId))
            .OrderByDescending(row => row.CreatedAt).Take(1)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // No matching original leaves `original` null. The record is then decoded against an empty
        // original text.
        InferencePayload? original = originals.Length == 0 ? null
            : SessionRowCodec.ReadPromptOriginal(originals[0], owner);
        // Fallback records must belong to the last prompt context and have no prompt payload id
        // yet. With a committed prompt they match by its payload id. Only the newest is taken.
        var records = await data.RuntimePromptProvisions.Where(row =>
            row.OwnerId == owner.Id &&
            (committedPromptId == null
                ? row.ContextId == lastPromptContextId &&
                  (row.PromptPayloadId == null || row.PromptPayloadId == null)
                : row.PromptPayloadId == committedPromptId))
            .OrderByDescending(row => row.CreatedAt).Take(1).ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        // The codec decodes the record against the original's text and keeps only its `Record`
        // part.
        return new(committedPromptId, original, records.Length == 0 ? null
            : SessionRowCodec.ReadRestoreRecord(
                records[0], owner, original?.OriginalContent ?? string.Empty).Record);
    }

    /// <summary>
    /// Inside one mutation, ties the committed prompt to its original and provision evidence, then
    /// deletes the originals of superseded prompts and releases their payloads.
    /// </summary>
    public async Task ConfirmPromptProvisionRestoreAsync(
        Guid committedPromptId,
        IReadOnlyCollection<Guid> supersededPromptIds,
        ContextProvisionOmission omission,
        CancellationToken cancellationToken = default)
    {
        var data = await OpenDataAsync(cancellationToken).ConfigureAwait(false);
        await Mutate(data, async cancellationToken2 =>
        {
            // Reads the original and provision rows already bound to the committed prompt.
            var prompts = await data.ContextPromptOriginals.Where(row =>
                row.OwnerId == owner.Id && row.PromptPayloadId == committedPromptId)
                .ToArrayAsync(cancellationToken2).ConfigureAwait(false);
            var records = await data.RuntimePromptProvisions.Where(row =>
                row.OwnerId == owner.Id && row.PromptPayloadId == committedPromptId)
                .ToArrayAsync(cancellationToken2).ConfigureAwait(false);
            // When nothing is bound yet, the newest unbound original and the newest unbound record
            // in that original's context are adopted. `FirstAsync` throws if either is missing.
            if (prompts.Length == 0 && records.Length == 0)
            {
                var original = await data.ContextPromptOriginals.Where(row =>
                    row.OwnerId == owner.Id && row.PromptPayloadId == null)
                    .OrderByDescending(row => row.CreatedAt).FirstAsync(cancellationToken2)
                    .ConfigureAwait(false);
                // Binding is done by setting the prompt payload id on the tracked rows. It is
                // persisted by the save at the end.
                original.PromptPayloadId = committedPromptId;
                var record = await data.RuntimePromptProvisions.Where(row =>
                    row.OwnerId == owner.Id && row.PromptPayloadId == null &&
                    row.ContextId == original.ContextId)
                    .OrderByDescending(row => row.CreatedAt).FirstAsync(cancellationToken2)
                    .ConfigureAwait(false);
                record.PromptPayloadId = committedPromptId;
            }
            else if (records.Length != 1) throw new InvalidOperationException(
                "Committed prompt restoration evidence is inconsistent.");
            // Duplicate superseded ids are removed, and an empty list skips the query entirely.
            var ids = supersededPromptIds.Distinct().ToArray();
            // `PromptPayloadId!.Value` is translated into a column comparison, so rows with a null
            // prompt payload id never match.
            var superseded = ids.Length == 0 ? Array.Empty<ContextPromptOriginalRow>()
                : await data.ContextPromptOriginals.Where(row =>
                row.OwnerId == owner.Id && ids.Contains(row.PromptPayloadId!.Value))
                .ToArrayAsync(cancellationToken2).ConfigureAwait(false);
            foreach (var row in superseded)
            {
                // Each superseded original's payload is released under the omission policy before
                // the row is removed.
                await ContextPayloadRetention.ReleaseAsync(data, omission,
                    row.OriginalPayload, cancellationToken2).ConfigureAwait(false);
                data.ContextPromptOriginals.Remove(row);
                row.OriginalPayloadId = null;
            }
            // Flushes the bindings and deletions together. The lambda's result of 0 is not used by
            // this method.
            await data.SaveChangesAsync(cancellationToken2).ConfigureAwait(false);
            return 0;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records restore evidence for a prompt after it has been materialized. It ensures an original
    /// row exists, checks the original against the prompt's timing and fingerprint, and adds one
    /// paired provision row, or verifies the row already present.
    /// </summary>
    public async Task RecordPromptProvisionMaterialAsync(
        Guid committedPromptId, string previousSnapshot,
        string materializedContent, IReadOnlyList<ContextProvisionOmissionRecord> records,
        Guid contextId, ContextProvisionOmission omission,
        CancellationToken cancellationToken = default)
    {
        var data = await OpenDataAsync(cancellationToken).ConfigureAwait(false);
        ContextProvisionRestoreRecord model;
        // The evidence records are parsed before any database work. A `JsonException` is turned
        // into a persistence exception with the code `inference.context.omission.json`.
        try { model = SessionRowCodec.ReadRestoreRecord(records, previousSnapshot); }
        catch (JsonException exception)
        {
            throw new ContextProvisionPersistenceException(
                "inference.context.omission.json",
                "Prompt restoration evidence is invalid.", exception);
        }
        await Mutate(data, async cancellationToken2 =>
        {
            // Looks for an original already bound to the committed prompt. More than one makes
            // `Single` throw further down.
            var originals = await data.ContextPromptOriginals.Where(row =>
                row.OwnerId == owner.Id && row.PromptPayloadId == committedPromptId)
                .ToArrayAsync(cancellationToken2).ConfigureAwait(false);
            ContextPromptOriginalRow original;
            // With no bound original, one is created from the single user message that carries
            // this prompt.
            if (originals.Length == 0)
            {
                var materialized = await data.Messages.Where(row =>
                    row.OwnerId == owner.Id && row.PromptPayloadId == committedPromptId &&
                    row.Role == (int)ContextPayloadRole.User)
                    .Select(row => row.ExecutionContextId).ToArrayAsync(cancellationToken2).ConfigureAwait(false);
                // Zero user messages, or more than one, with this prompt payload are treated as
                // inconsistent.
                if (materialized.Length != 1)
                    throw new InvalidOperationException("Committed prompt evidence is inconsistent.");
                // The previous snapshot is written as a new projected payload, and that payload
                // becomes the original's content root.
                var root = await SessionRowCodec.WriteProjectedPayloadAsync(
                    data, owner, previousSnapshot, cancellationToken2).ConfigureAwait(false);
                // The context id is taken from the one non-archived user-side history node in that
                // message's execution context that holds the prompt. `SingleAsync` throws if there
                // is none or more than one.
                original = new()
                {
                    ContextId = await data.HistoryNodes.Where(row =>
                        row.OwnerId == owner.Id && row.ExecutionContextId == materialized[0] &&
                        row.ContentPayloadId == committedPromptId && !row.Archived &&
                        row.ResponseId == null && row.ToolResultId == null)
                        .Select(row => row.ExecutionContextId).SingleAsync(cancellationToken2)
                        .ConfigureAwait(false),
                    OwnerId = owner.Id,
                    PromptPayloadId = committedPromptId,
                    OriginalPayloadId = root.Id,
                    CreatedAt = SessionRowCodec.Now,
                };
                original.OriginalPayload = root;
                data.ContextPromptOriginals.Add(original);
            }
            else original = originals.Single();
            // The prompt's content payload must exist. Its creation time is compared with the
            // original's below.
            var prompt = await data.ContentPayloads.SingleAsync(row =>
                row.Id == committedPromptId, cancellationToken2).ConfigureAwait(false);
            // Rejects the evidence if the original and the prompt were created more than the
            // allowed clock skew apart. For example, with a 5-second skew, timestamps 7 seconds
            // apart fail. It also rejects the evidence if the fingerprint of the materialized
            // content differs from the original's stored fingerprint.
            if ((DateTimeOffset.Parse(
                    original.CreatedAt,
                    System.Globalization.CultureInfo.InvariantCulture)
                    is var originalCreated &&
                Math.Abs((originalCreated - DateTimeOffset.Parse(prompt.CreatedAt,
                    System.Globalization.CultureInfo.InvariantCulture)).TotalSeconds) >
                    ContextPayloadRetention.PromptMaterializationMaximumClockSkew.TotalSeconds) ||
                await ContextProvisionEvidenceIdentity.MaterializationFingerprintAsync(
                    data.Database.GetDbConnection(), committedPromptId, materializedContent,
                    cancellationToken2).ConfigureAwait(false) != original.OriginalFingerprint)
                throw new ContextProvisionPersistenceException(
                    "inference.context.lifecycle.prompt",
                    "Prompt restoration evidence does not match the supplied log-free prompt.");
            // Fingerprint stored on the paired row and used to derive the trailing-newline flag of
            // the new record.
            var materializedFingerprint = await
                ContextProvisionEvidenceIdentity.MaterializationFingerprintAsync(
                    data.Database.GetDbConnection(), committedPromptId, materializedContent,
                    cancellationToken2).ConfigureAwait(false);
            // The incoming record must be fresh: not superseded, status None, no restore time, and
            // exactly one parsed record for each supplied record.
            if (model.SupersededByNodeId is not null || model.SupersededByExecutionContextId
                is not null || model.RestorationStatus != ContextProvisionRestorationStatus.None ||
                model.RestoredAtUnixMs is not null || records.Count != model.Records.Count)
                throw new ContextProvisionPersistenceException(
                    "inference.context.omission.restoration", "Prompt restoration evidence is invalid.");
            // Copies the parsed record but sets the trailing-newline observation from the
            // fingerprint and marks fidelity as exact previous history.
            var materializedRecord = new ContextProvisionRestoreRecord(model.Records,
                TrailingNewlineObservedForContext(materializedFingerprint),
                ContextProvisionOriginalFidelity.ExactPreviousHistory,
                model.SupersededByNodeId, model.SupersededByExecutionContextId,
                model.RestorationStatus, model.RestoredAtUnixMs,
                model.SupersededPreviousExactHistoryFingerprint);
            var serialized = SessionRowCodec.WriteRestoreRecord(materializedRecord);
            // Serves as a template for `PromptRowAsync`. It is never added to the context itself.
            var pairedEvidence = new ContextPromptOriginalRow
            {
                AuthoritySchemaVersion = 1,
                ContextId = original.ContextId,
                OwnerId = owner.Id,
                PromptPayloadId = committedPromptId,
                OriginalPayloadId = original.OriginalPayloadId,
                OriginalPayload = original.OriginalPayload,
                OriginalFingerprint = materializedFingerprint,
                TransformedFingerprint = ContextProvisionEvidenceIdentity.Fingerprint(
                    materializedContent),
                Trailer = records[^1].Region.Split("\n")[1],
                OmittedCount = model.Records.Count,
                RestoreEvidenceSchemaVersion =
                    ContextProvisionRestoreRecord.CurrentSchemaVersion,
                RestoreEvidenceJson = serialized.Json,
                RestoreEvidenceFingerprint = serialized.Fingerprint,
                CreatedAt = original.CreatedAt,
            };
            // Existing provision rows for this prompt, reduced to context id and fingerprint for
            // the comparison below.
            var existing = await data.RuntimePromptProvisions.Where(row =>
                row.OwnerId == owner.Id && row.PromptPayloadId == committedPromptId)
                .Select(row => new { row.ContextId, row.OriginalFingerprint }).ToArrayAsync(
                    cancellationToken2).ConfigureAwait(false);
            // With no existing row a new one is added. Otherwise the existing rows must be exactly
            // one row with the same context and fingerprint. Two rows, or a different context,
            // throw.
            if (existing.Length == 0)
                data.RuntimePromptProvisions.Add(await PromptRowAsync(data, pairedEvidence,
                    omission, contextId, cancellationToken2).ConfigureAwait(false));
            else if (!existing.Select(row => (row.ContextId, row.OriginalFingerprint))
                    .SequenceEqual([ (pairedEvidence.ContextId,
                        pairedEvidence.OriginalFingerprint) ]))
                throw new ContextProvisionPersistenceException(
                    "inference.context.lifecycle.prompt",
                    "Prompt restoration evidence does not match the paired original row.");
            // Writes the new original, its payload and the provision row in one save.
            await data.SaveChangesAsync(cancellationToken2).ConfigureAwait(false);
            return 0;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a new provision row from a template row. Its `CreatedAt` is always the current time,
    /// never the template's.
    /// </summary>
    private static async Task<ContextPromptOriginalRow> PromptRowAsync(AgentDbContext data,
        ContextPromptOriginalRow original, ContextProvisionOmission omission, Guid contextId,
        CancellationToken cancellationToken)
    {
        // This query reads the database, so an original added to the context but not yet saved is
        // not among the candidates.
        var rows = await data.ContextPromptOriginals.Where(candidate =>
            candidate.OwnerId == original.OwnerId &&
            candidate.PromptPayloadId == original.PromptPayloadId)
            .OrderByDescending(candidate => candidate.CreatedAt)
            .Select(candidate => new { candidate.AuthoritySchemaVersion, candidate.ContextId,
                candidate.OriginalFingerprint, candidate.TransformedFingerprint,
                candidate.Trailer, candidate.OmittedCount, candidate.OriginalPayloadId,
                candidate.RestoreEvidenceSchemaVersion, candidate.RestoreEvidenceJson,
                candidate.RestoreEvidenceFingerprint, candidate.CreatedAt })
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // With no stored originals for the prompt, the row keeps the template's context id instead
        // of the `contextId` argument. `!.Value` throws if the template lacks a prompt or payload
        // id.
        if (rows.Length == 0)
            return new ContextPromptOriginalRow
            {
                AuthoritySchemaVersion = original.AuthoritySchemaVersion,
                ContextId = original.ContextId,
                OwnerId = original.OwnerId,
                PromptPayloadId = original.PromptPayloadId!.Value,
                OriginalPayloadId = original.OriginalPayloadId!.Value,
                OriginalFingerprint = original.OriginalFingerprint,
                TransformedFingerprint = original.TransformedFingerprint,
                Trailer = original.Trailer, OmittedCount = original.OmittedCount,
                RestoreEvidenceSchemaVersion = original.RestoreEvidenceSchemaVersion,
                RestoreEvidenceJson = original.RestoreEvidenceJson,
                RestoreEvidenceFingerprint = original.RestoreEvidenceFingerprint,
                CreatedAt = SessionRowCodec.Now,
            };
        // Resolves among stored candidates in the template's context. Its ordinal output is passed
        // to `AdoptExactHandoffAsync`.
        var evidence = Resolve(rows.Where(candidate => candidate.ContextId == original.ContextId),
            original.OriginalPayloadId!.Value, out var ordinal, out _, out var currentExists,
            original);
        await AdoptExactHandoffAsync(data, original, evidence, ordinal, omission,
            cancellationToken).ConfigureAwait(false);
        // When stored originals exist, the returned row is placed in the caller's `contextId`.
        return new ContextPromptOriginalRow
        {
            AuthoritySchemaVersion = original.AuthoritySchemaVersion,
            ContextId = contextId,
            OwnerId = original.OwnerId,
            PromptPayloadId = original.PromptPayloadId!.Value,
            OriginalPayloadId = original.OriginalPayloadId!.Value,
            OriginalFingerprint = original.OriginalFingerprint,
            TransformedFingerprint = original.TransformedFingerprint,
            Trailer = original.Trailer, OmittedCount = original.OmittedCount,
            RestoreEvidenceSchemaVersion = original.RestoreEvidenceSchemaVersion,
            RestoreEvidenceJson = original.RestoreEvidenceJson,
            RestoreEvidenceFingerprint = original.RestoreEvidenceFingerprint,
            CreatedAt = SessionRowCodec.Now,
        };
    }

    /// <summary>
    /// Commits a pending peer operation once. It sets the operation's outcome and revision, closes
    /// the child context's open questions, archives the child's history according to `disposition`,
    /// and returns the operation view.
    /// </summary>
    public async Task<SessionOperationView> PublishPeerResultAsync(
        Guid operationId,
        SessionSoftDeletionDisposition disposition,
        CancellationToken cancellationToken = default)
    {
        // A local copy of the owner field, used in the lambda below.
        var owner = this.owner;
        // `Enum.IsDefined` rejects numeric values that are not members of the enum.
        if (!Enum.IsDefined(disposition)) throw new ArgumentOutOfRangeException(
            nameof(disposition), disposition, "The child publication disposition is invalid.");
        var data = await OpenDataAsync(cancellationToken).ConfigureAwait(false);
        return await Mutate(data, async cancellationToken2 =>
        {
            // Only an operation with kind 1 and owner kind 1 is accepted. `SingleAsync` throws if
            // none or several match.
            var record = await data.SessionOperations.SingleAsync(row =>
                row.Id == operationId && row.OperationKind == 1 && row.OwnerKind == 1,
                cancellationToken2).ConfigureAwait(false);
            // An operation that is already committed is returned as stored with no changes, so
            // repeated calls are idempotent.
            if (record.CommittedAt is string)
                return await SessionRowCodec.ReadOperationAsync(data, record,
                    cancellationToken2).ConfigureAwait(false);
            // Uses the operation's own session when it has one, and the owner's session otherwise.
            var session = record.SessionId is Guid id
                ? await OwnedSession(data, id, cancellationToken2).ConfigureAwait(false)
                : await owner.OpenAsync(data, cancellationToken2).ConfigureAwait(false);
            SessionOperationView? view = null;
            var outcome = await DispatchPeerOperationAsync(data, owner, record, cancellationToken2)
                .ConfigureAwait(false);
            // A guardian-instruction result makes the operation Superseded. Otherwise it is
            // Complete when a run id exists and Abandoned when none does.
            record.Outcome = outcome is GuardianInstructionOutcome
                ? SessionOperationOutcome.Superseded
                : record.RunId is not null ? SessionOperationOutcome.Complete
                : SessionOperationOutcome.Abandoned;
            record.CommittedAt = SessionRowCodec.Now;
            // `checked` throws `OverflowException` instead of wrapping when the revision is at
            // `long.MaxValue`.
            record.MutationRevision = checked(session.SessionMutationRevision + 1L);
            // Open questions of the child context, those with status 1, are closed according to
            // the outcome. With the outcomes set above, Superseded or Abandoned gives 4 and
            // Complete gives 2.
            data.SessionQuestions.Where(row => row.AssistantExecutionContextId ==
                    record.ChildExecutionContextId && row.Status == 1)
                .ToList().ForEach(row => row.Status = record.Outcome is
                    SessionOperationOutcome.Abandoned or SessionOperationOutcome.Superseded ? 4 :
                    record.Outcome == SessionOperationOutcome.Failed ? 3 :
                    record.Outcome == SessionOperationOutcome.Cancelled ? 5 : 2);
            // Every child history node is archived. Visible sets the node visible and ClearVisible
            // hides it. Any other disposition requires the node to be visible already, and throws
            // before `SaveChangesAsync` runs.
            data.HistoryNodes.Where(row => row.ExecutionContextId == record.ChildExecutionContextId)
                .ToList().ForEach(row =>
                {
                    row.Archived = true;
                    if (disposition == SessionSoftDeletionDisposition.Visible)
                        row.Visible = true;
                    else if (disposition == SessionSoftDeletionDisposition.ClearVisible)
                        row.Visible = false;
                    else if (row.Visible != true)
                        throw new SessionSoftDeletionConflictException(nameof(disposition));
                });
            await data.SaveChangesAsync(cancellationToken2).ConfigureAwait(false);
            // The in-memory session revision is advanced only after the save has succeeded.
            session.SessionMutationRevision = record.MutationRevision.Value;
            view = await SessionRowCodec.ReadOperationAsync(data, record,
                cancellationToken2).ConfigureAwait(false);
            return view;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts archived and non-archived history nodes alike.
    /// </summary>
    public async Task<int> HistoryCountAsync(CancellationToken cancellationToken = default)
    {
        var data = await OpenReadAsync(cancellationToken).ConfigureAwait(false);
        return await data.HistoryNodes
            .CountAsync(row => row.OwnerId == owner.Id, cancellationToken);
    }

    /// <summary>
    /// Deletes this owner's history nodes for one session, or those with no session when
    /// `sessionId` is null, together with their attachment previews.
    /// </summary>
    public async Task ClearHistoryAsync(Guid? sessionId, CancellationToken cancellationToken = default)
    {
        var data = await OpenDataAsync(cancellationToken).ConfigureAwait(false);
        await Mutate(data, async cancellationToken2 =>
        {
            // `ids` is a deferred query. It runs against the database before `SaveChangesAsync`,
            // so it still sees the nodes marked for deletion on the next line.
            var ids = data.HistoryNodes.Where(row => row.OwnerId == owner.Id && row.SessionId == sessionId).Select(row => row.Id);
            data.HistoryNodes.RemoveRange(data.HistoryNodes.Where(row => row.OwnerId == owner.Id && row.SessionId == sessionId));
            data.AttachmentPreviews.RemoveRange(data.AttachmentPreviews.Where(row => row.OwnerKind == 4 && ids.Contains(row.OwnerId)));
            // The number of affected rows is returned as the mutation's result.
            return await data.SaveChangesAsync(cancellationToken2).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the execution contexts that hold responses of this owner's sessions, optionally
    /// limited to the given responses. The set is narrowed until it is stable, and an empty list is
    /// returned when any round's set is empty or not published.
    /// </summary>
    private async Task<List<Guid>> MessageContexts(AgentDbContext data,
        IReadOnlyCollection<Guid>? responseIds, CancellationToken cancellationToken)
    {
        // The owner's own session ids. Contexts with owner kind 1 owned by the owner or by one of
        // these sessions count as owned.
        var owners = data.Sessions.Where(row => row.OwnerId == owner.Id).Select(row => row.Id);
        var ownedContextIds = data.ExecutionContexts
            .Where(row => row.OwnerId == owner.Id && row.ContextOwnerKind == 1
                && (row.ContextOwnerId == owner.Id || owners.Contains(row.ContextOwnerId)))
            .Select(row => row.Id).Distinct();
        // A null `responseIds` selects every owned response's context.
        var contexts = data.ModelResponses
            .Where(row => row.OwnerId == owner.Id
                && ownedContextIds.Contains(row.ExecutionContextId)
                && (responseIds == null || responseIds.Contains(row.ModelResponseId)))
            .Select(row => row.ExecutionContextId).Distinct();
        // Contexts that appear as a projector in a receding row are excluded from the start.
        var messages = await contexts.Where(id => !data.ContextRecedings.Any(row => row.ProjectorContextId == id)).ToListAsync(cancellationToken).ConfigureAwait(false);
        // A null fixpoint forces at least one round of the loop below.
        HashSet<Guid>? fixpoint = null;
        while (fixpoint is null || !fixpoint.SetEquals(messages))
        {
            fixpoint = [..messages];
            // An empty set, or a set that `ProjectionAuthority` reports as not published, stops
            // the search with an empty result.
            if (fixpoint.Count == 0 || !await ProjectionAuthority.PublishedAsync(
                    data, fixpoint, cancellationToken).ConfigureAwait(false)) return [];
            // Each round keeps only the members of the current set that have a parent and are
            // either context owner kind 3 or not the worker of an active agent link. The set can
            // only shrink, so the loop ends. For example, {A,B,C} with C parentless becomes {A,B},
            // and an unchanged {A,B} ends it.
            messages = await data.ExecutionContexts.Where(row => row.OwnerId == owner.Id
                && fixpoint.Contains(row.Id) && row.ParentContextId != null
                && (row.ContextOwnerKind == 3 || !data.SessionAgentLinks.Any(link => link.OwnerId == owner.Id
                    && link.Status == 1 && link.WorkerContextId == row.Id)))
                .Select(row => row.Id).ToListAsync(cancellationToken).ConfigureAwait(false);
        }
        return messages;
    }

    /// <summary>
    /// Composable query of response ids in the context that have a positive turn-state version, a
    /// fingerprint and a committed turn. It is not executed here.
    /// </summary>
    private IQueryable<Guid> ReadyResponse(AgentDbContext data, Guid contextId)
    {
        var turns = ProjectionAuthority.CommittedTurns(data, contextId);
        return data.ModelResponses.Where(row => row.OwnerId == owner.Id
            && row.ExecutionContextId == contextId && row.TurnStateVersion > 0
            && row.TurnStateFingerprint != null && turns.Any(turn => turn.ResponseId == row.Id))
            .Select(row => row.Id);
    }

    /// <summary>
    /// Keeps the given session ids that are this owner's, not archived, not of kind 9 or 10, and in
    /// the requested project when one is given. A requested kind with value 6 also accepts stored
    /// kinds 2 and 3.
    /// </summary>
    private IQueryable<Guid> VisibleBaseSessions(AgentDbContext data, IQueryable<Guid> sessionIds,
        Guid? projectId, ConversationKind? kind) => data.Sessions.Where(row =>
            row.OwnerId == owner.Id && !row.Archived && row.Kind != 9 && row.Kind != 10 &&
            sessionIds.Contains(row.Id) &&
            (projectId == null || row.ProjectSessionId == projectId) &&
            (kind == null || (int)kind.Value == row.Kind || ((int)kind.Value == 6 &&
                (row.Kind == 2 || row.Kind == 3))))
        .Select(row => row.Id);

    /// <summary>
    /// Applies no filter beyond `VisibleBaseSessions`.
    /// </summary>
    private IQueryable<Guid> VisibleHistorySessions(AgentDbContext data,
        IQueryable<Guid> sessionIds, Guid? projectId, ConversationKind? kind) =>
        VisibleBaseSessions(data, sessionIds, projectId, kind);

    /// <summary>
    /// Maps each visible session to itself when its first log attachment is a guardian chat.
    /// Otherwise it maps to the owning session of an active process topology where it is the
    /// process session, falling back to itself. The result can repeat an id.
    /// </summary>
    private IQueryable<Guid> VisibleLogSessions(AgentDbContext data,
        IQueryable<Guid> sessionIds, Guid? projectId, ConversationKind? kind) =>
        VisibleBaseSessions(data, sessionIds, projectId, kind).Select(session =>
            ((ConversationKind?)data.LogAttachments.Where(log =>
                    log.SessionId == session && log.Owner == owner.Id).Select(log => log.LogKind)
                .FirstOrDefault()) == ConversationKind.GuardianChat ? session :
            data.SessionProcessTopologies.Where(row => row.OwnerId == owner.Id &&
                    row.RemovedAt == null && row.ProcessSessionId == session).Select(row =>
                    new Guid?(row.OwningSessionId)).FirstOrDefault() ?? session);

    /// <summary>
    /// Lists this owner's sessions of one kind in one project, newest first. A null project matches
    /// sessions with no project.
    /// </summary>
    private async Task<List<Guid>> OwnedSessionIds(AgentDbContext data,
        Guid? projectId, ConversationKind kind, bool? resumeReady, DateOnly? localDate,
        CancellationToken cancellationToken)
    {
        var sessions = data.Sessions.Where(row =>
            row.OwnerId == owner.Id && (int)kind == row.Kind && row.ProjectSessionId == projectId);
        // `resumeReady` true keeps sessions whose context has a ready response, using the same
        // test as `ReadyResponse`. False keeps sessions without one.
        if (resumeReady is bool ready) sessions = sessions.Where(session => data.ModelResponses.Any(row =>
            row.OwnerId == owner.Id && session.ContextId == row.ExecutionContextId &&
            row.TurnStateVersion > 0 && row.TurnStateFingerprint != null &&
            ProjectionAuthority.CommittedTurns(data, row.ExecutionContextId).Any(turn => turn.ResponseId == row.Id)) == ready);
        if (localDate is DateOnly date)
        {
            // The day is the half-open range from midnight to the next midnight, formatted as
            // round-trip strings and compared as text. This holds only while stored `CreatedAt`
            // values use the same string layout.
            var start = date.ToDateTime(TimeOnly.MinValue).ToString("O");
            var end = date.AddDays(1).ToDateTime(TimeOnly.MinValue).ToString("O");
            // A session matches the date when one of its owned contexts has a history node created
            // within that range.
            sessions = sessions.Where(session => data.ExecutionContexts.Any(context => context.OwnerId == owner.Id &&
                context.ContextOwnerKind == 1 && context.ContextOwnerId == session.Id &&
                data.HistoryNodes.Any(node => node.OwnerId == owner.Id &&
                    node.ExecutionContextId == context.Id && node.CreatedAt.CompareTo(start) >= 0 &&
                    node.CreatedAt.CompareTo(end) < 0)));
        }
        return await sessions.OrderByDescending(row => row.CreatedAt).ThenByDescending(row => row.Id)
            .Select(row => row.Id).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Reads one page of the owner's transcript inside a read transaction. The page is either the
    /// plain path page or, when `toolFeature` is given, a page filtered to that tool. The
    /// transcript version is derived from the path head.
    /// </summary>
    public async Task<StoredTranscript> ReadTranscriptAsync(
        ConversationOwner owner,
        TranscriptPage page,
        string? toolFeature,
        CancellationToken cancellationToken = default)
    {
        // The parameter `owner` shadows the store's field throughout this method.
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(page);
#pragma warning disable CA1861
        await using AgentDbContext data = await contexts.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        await using Microsoft.Data.Sqlite.SqliteTransaction transaction =
            await BeginReadAsync(data, cancellationToken).ConfigureAwait(false);
        // Fails with the given message when the conversation row does not exist.
        await OwnerRowAsync(data, owner, "The transcript conversation does not exist.", cancellationToken)
            .ConfigureAwait(false);
        PathHead? head = await HeadAsync(data, owner, cancellationToken).ConfigureAwait(false);
        // With no head the transcript is empty, and the request's cursor is returned unchanged.
        if (head is null)
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new StoredTranscript([], null, page.Cursor, TranscriptAversion.Empty);
        }
        // The version combines the head id, its visible count and its content epoch.
        TranscriptAversion aversion = new(
            head.Id,
            VisibleCount(head),
            head.ContentEpoch);

        (List<HistoryNodeRow> rawRows, long? last) = toolFeature is null
            ? await PathPageAsync(
                    data,
                    head,
                    page,
                    cancellationToken)
                .ConfigureAwait(false)
            : await FilteredPageAsync(
                    data,
                    head,
                    page,
                    ToolId.Parse(toolFeature, nameof(toolFeature)),
                    toolFeature,
                    cancellationToken)
                .ConfigureAwait(false);
        List<HistoryNodeRow> rows = rawRows;
#pragma warning restore CA1861
        // Messages are built from the page's rows inside the same transaction before it is
        // committed.
        IReadOnlyList<ChatMessage> messages = await ReadTurnMessagesAsync(
                data,
                owner,
                rows,
                cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new StoredTranscript(messages, last, null, aversion);
    }

    /// <summary>
    /// Fetches one row more than the page limit to detect a further page. The cursor must be set in
    /// both directions, or `!.Value` throws.
    /// </summary>
    private static async Task<(List<HistoryNodeRow> Rows, long? Last)> PathPageAsync(
        AgentDbContext data,
        PathHead head,
        TranscriptPage page,
        CancellationToken cancellationToken)
    {
        // Before walks back from the cursor, and After follows the anchored path from the head.
        // `checked` throws if the limit is `int.MaxValue`.
        List<HistoryNodeRow> rows = page.Direction == PageDirection.Before
            ? await WalkAsync(
                    data,
                    head,
                    page.Cursor!.Value,
                    checked(page.Limit + 1),
                    0,
                    cancellationToken)
                .ConfigureAwait(false)
            : [.. await AnchoredPathAsync(
                data,
                head,
                head.Id,
                null,
                page.Cursor!.Value,
                checked(page.Limit + 1),
                cancellationToken).ConfigureAwait(false)];
        // For Before, the position of the extra row becomes `last`. With a limit of 20 and 21 rows
        // it is the 21st row's position, and with 20 or fewer rows it is null. For After it is the
        // content epoch minus the position of the first row past the cursor.
        long? last = page.Direction == PageDirection.Before
            ? rows.Skip(page.Limit).Select(row => (long?)row.Position).SingleOrDefault()
            : rows.FirstOrDefault(row => (long)row.Position > page.Cursor!.Value) is { } found
                ? head.ContentEpoch - found.Position
                : null;
        return (rows.Take(page.Limit).ToList(), last);
    }

    /// <summary>
    /// Tool-filtered paging. It scans the anchored path, skips position 0 and nodes off the path,
    /// collects matches up to the limit plus one, and computes `last` the same way as
    /// `PathPageAsync`.
    /// </summary>
    private static async Task<(List<HistoryNodeRow> Rows, long? Last)> FilteredPageAsync(
        AgentDbContext data,
        PathHead head,
        TranscriptPage page,
        string? toolId,
        string toolFeature,
        CancellationToken cancellationToken)
    {
        // Archived anchor positions are loaded only for Before pages, and After pages use an empty
        // map.
        Dictionary<int, Guid> anchors = page.Direction == PageDirection.Before
            ? await ArchivedPositionsAsync(data, head, cancellationToken).ConfigureAwait(false)
            : [];
        Dictionary<int, HashSet<Guid>> spans = [];
        List<HistoryNodeRow> matches = [];
        bool carry = false;
        // After pages scan up to the head position plus one rows from the cursor.
        AnchoredAsyncEnumerable source = page.Direction == PageDirection.Before
            ? BeforeAnchoredPathAsync(
                data,
                head,
                head.Id,
                null,
                page.Cursor!.Value,
                cancellationToken)
            : AnchoredPathAsync(
                data,
                head,
                head.Id,
                null,
                page.Cursor!.Value,
                checked(head.Position + 1),
                cancellationToken);
        await foreach (HistoryNodeRow left in source.ConfigureAwait(false))
        {
            if (left.Position == 0 || !await OnAnchoredPathAsync(
                    data, head, anchors, spans, left, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            // `&&` binds tighter than `||`. After matches at or below the cursor, or when the
            // previous node set `carry`. Before matches at or above the cursor, or when the node
            // is an inference call of the tool.
            bool matched = page.Direction == PageDirection.After
                && left.Position <= page.Cursor!.Value
                || page.Direction == PageDirection.After && carry
                || page.Direction == PageDirection.Before
                && left.Position >= page.Cursor!.Value
                || page.Direction == PageDirection.Before && await IsInferenceToolCallAsync(
                    data,
                    head,
                    anchors,
                    spans,
                    left,
                    toolId!,
                    cancellationToken).ConfigureAwait(false);
            if (matched)
            {
                matches.Add(left);
                // Stops one match past the limit, so that the extra match can yield `last`.
                if (matches.Count > page.Limit)
                {
                    break;
                }
            }

            // Before pages set `carry` from non-tool nodes that call the tool, and tool nodes
            // reset it. After pages always get false here, and the step below sets their value.
            carry = page.Direction == PageDirection.Before && left.Role != "tool"
                && await IsInferenceToolCallAsync(
                        data,
                        head,
                        anchors,
                        spans,
                        left,
                        toolId!,
                        cancellationToken)
                    .ConfigureAwait(false);
            // Past the cursor on After pages, a node that calls the tool makes the next node a
            // match.
            if (page.Direction == PageDirection.After && left.Position > page.Cursor!.Value)
            {
                carry = await IsInferenceToolCallAsync(
                        data,
                        head,
                        anchors,
                        spans,
                        left,
                        toolId!,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        return page.Direction == PageDirection.Before
            ? (matches.Take(page.Limit).ToList(), matches.Skip(page.Limit).Select(row => (long?)row.Position)
                .SingleOrDefault())
            : (matches.Take(page.Limit).ToList(),
                matches.FirstOrDefault(row => (long)row.Position > page.Cursor!.Value) is { } found
                    ? head.ContentEpoch - found.Position
                    : null);
    }

    /// <summary>
    /// Persists prompt originals for the given units. Each unit's tape is stored as ordered rows
    /// with their media, and the validated input is cloned before any database work.
    /// </summary>
    public async Task SavePromptOriginalsAsync(
        ConversationOwner owner,
        IReadOnlyDictionary<Guid, InferencePayload> originals,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(originals);
        cancellationToken.ThrowIfCancellationRequested();

        Dictionary<Guid, PromptOriginalStateStore.Original[]> snapshots = [];
        foreach (KeyValuePair<Guid, InferencePayload> entry in originals)
        {
            // An empty unit id, a null tape or a tape with no entries rejects the whole call
            // before anything is written.
            if (entry.Key == Guid.Empty)
            {
                throw new ArgumentException("Prompt unit IDs must not be empty.", nameof(originals));
            }

            ArgumentNullException.ThrowIfNull(entry.Value);
            if (entry.Value.Count == 0)
            {
                throw new ArgumentException(
                    "Prompt original tape must contain at least one entry.",
                    nameof(originals));
            }

            PromptOriginalStateStore.Original[] snapshot = [];
            try
            {
                // The snapshot is cloned into descriptors that this method keeps for building
                // rows.
                var view = entry.Value.Snapshot();
                var descriptors = PromptOriginalStateStore.Clone(view.ToArray());
                snapshot = descriptors;
                if (snapshots.ContainsKey(entry.Key))
                {
                    throw new ArgumentException(
                        "Prompt unit IDs must not contain duplicates.",
                        nameof(originals));
                }
                snapshots.Add(entry.Key, descriptors);
            }
            finally
            {
                PromptOriginalStateStore.Release(snapshot);
            }
        }
        // With nothing to save, no database context is opened.
        if (snapshots.Count == 0)
        {
            return;
        }

        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction =
            await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Fails with the given message when the conversation row does not exist.
        await OwnerRowAsync(data, owner, "The original-prompt conversation does not exist.", cancellationToken)
            .ConfigureAwait(false);
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Each tape entry becomes one row whose `Position` is its index. For example, a unit with
        // three entries yields positions 0, 1 and 2. Media rows are numbered by attachment index
        // and their bytes are copied with `ToArray`.
        var saved = from unitId in snapshots.Keys
                    from entry in snapshots[unitId].Select((item, index) => new { item, index })
                    select new SavedPromptOriginalRow
                    {
                        Id = Guid.NewGuid(),
                        PromptUnitId = unitId,
                        Position = entry.index,
                        Role = entry.item.Role,
                        Text = entry.item.Text,
                        ToolCallId = entry.item.ToolCallId,
                        ToolCallsJson = entry.item.ToolCallsJson,
                        SenderId = entry.item.SenderId,
                        SenderStandpointId = entry.item.SenderStandpointId,
                        ToolResultId = entry.item.ToolResultId,
                        ToolMediaJson = entry.item.ToolMediaJson,
                        Media = [.. entry.item.Media.Select((media, index) => new SavedPromptOriginalMediaRow
                        {
                            SavedPromptOriginalId = Guid.NewGuid(),
                            AttachmentIndex = index,
                            MimeType = media.MimeType,
                            Data = media.Data.ToArray(),
                            Name = media.Name,
                            AttachmentId = media.AttachmentId,
                            Kind = media.Kind
                        })]
                    };
        // The deferred projection runs here, when `AddRange` enumerates it.
        data.SavedPromptOriginals.AddRange(saved);
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Rows are committed in the same transaction as the owner check. The cloned descriptors
        // are released afterwards.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        foreach (var original in snapshots.Values)
        {
            PromptOriginalStateStore.Release(original);
        }
    }

    /// <summary>
    /// Returns which of the requested units have a saved tape. A tape counts as present when its
    /// position 0 row exists.
    /// </summary>
    public async Task<IReadOnlySet<Guid>> ReadPromptOriginalUnitsAsync(
        ConversationOwner owner,
        IReadOnlyCollection<Guid> unitIds,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(unitIds);
        // Duplicates are removed, and empty ids are rejected before any database access.
        Guid[] requested = [.. unitIds.Distinct()];
        foreach (Guid unitId in requested)
        {
            if (unitId == Guid.Empty)
            {
                throw new ArgumentException(
                    "Prompt unit IDs must not be empty.",
                    nameof(unitIds));
            }
        }

        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        await OwnerRowAsync(data, owner, "The original-prompt conversation does not exist.", cancellationToken)
            .ConfigureAwait(false);
        Guid[] stored = await data.SavedPromptOriginals
            .AsNoTracking()
            .Where(row => row.Position == 0 && requested.Contains(row.PromptUnitId))
            .Select(row => row.PromptUnitId)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        return new HashSet<Guid>(stored);
    }

    /// <summary>
    /// Rebuilds the saved tapes of the requested units inside a read transaction. Units with no
    /// rows are absent from the result.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, InferencePayload>> ReadPromptOriginalsAsync(
        ConversationOwner owner,
        IReadOnlyCollection<Guid> unitIds,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(unitIds);
        Guid[] requested = [.. unitIds.Distinct()];
        foreach (Guid unitId in requested)
        {
            if (unitId == Guid.Empty)
            {
                throw new ArgumentException(
                    "Prompt unit IDs must not be empty.",
                    nameof(unitIds));
            }
        }

        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        await using Microsoft.Data.Sqlite.SqliteTransaction transaction =
            await BeginReadAsync(data, cancellationToken).ConfigureAwait(false);
        await OwnerRowAsync(data, owner, "The original-prompt conversation does not exist.", cancellationToken)
            .ConfigureAwait(false);
        // Media are loaded per row in attachment order, so tool calls and attachments come back in
        // their original order.
        var rows = await data.SavedPromptOriginals
            .AsNoTracking()
            .Where(row => requested.Contains(row.PromptUnitId))
            .Select(row => new
            {
                row.Id,
                row.PromptUnitId,
                row.Position,
                row.Role,
                row.Text,
                row.ToolCallId,
                row.ToolCallsJson,
                row.SenderId,
                row.SenderStandpointId,
                row.ToolResultId,
                row.ToolMediaJson,
                Media = row.Media
                    .OrderBy(media => media.AttachmentIndex)
                    .Select(media => new
                    {
                        media.MimeType,
                        media.Data,
                        media.Name,
                        media.AttachmentId,
                        media.Kind
                    })
                    .ToList()
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        // Tool-call JSON is parsed into a call batch, with an empty batch when it is null.
        // Tool-media JSON is parsed by `ParseMediaBatch`.
        var original = rows
            .Select(row => new
            {
                row.Id,
                row.PromptUnitId,
                row.Position,
                Message = new InferenceMessage(
                    row.Role,
                    row.Text,
                    row.ToolCallId,
                    row.ToolCallsJson is null
                        ? []
                        : InferenceToolCodec.ParseCallBatch(row.ToolCallsJson).ToArray(),
                    row.SenderId,
                    row.SenderStandpointId,
                    row.ToolResultId,
                    row.Media.Select(media => new InferenceMedia(
                        media.MimeType,
                        media.Data,
                        media.Name,
                        media.AttachmentId,
                        media.Kind)).ToArray())
                {
                    ToolMedia = InferenceToolCodec.ParseMediaBatch(row.ToolMediaJson)
                }
            })
            .GroupBy(row => row.PromptUnitId)
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    // The array has one slot per distinct row id, and each message goes to the
                    // slot of its position. Positions must therefore run from 0 to n-1, or an
                    // `IndexOutOfRangeException` is thrown.
                    var descriptors = new PromptOriginalStateStore.Original[
                        group.Select(row => row.Id).Distinct().Count()];
                    try
                    {
                        foreach (var descriptor in group.OrderBy(row => row.Position))
                        {
                            descriptors[descriptor.Position] = new(
                                descriptor.Id,
                                descriptor.Position,
                                descriptor.Message);
                        }

                        // The payload is built from a clone, and the working descriptors are
                        // released in `finally`.
                        return InferencePayload.Create(PromptOriginalStateStore.Clone(descriptors));
                    }
                    finally
                    {
                        PromptOriginalStateStore.Release(descriptors);
                    }
                });
        // Commits the read transaction synchronously, after all rows have been materialized.
        transaction.Commit();
        return original;
    }

	/// <summary>
	/// Deletes everything owned by the given owner ids, in dependency order, using set-based
	/// statements. These statements bypass the change tracker and run immediately, and `ownerIds`
	/// is re-run inside each one.
	/// </summary>
	private async Task DeleteOwnersAsync(
		AgentDbContext data,
		IQueryable<Guid> ownerIds,
		CancellationToken cancellationToken)
	{
		// Delete step chains leaf first, before their owner.
		while (true)
		{
			// Finds one step with no children. Steps are removed one per round, so n steps take n
			// rounds.
			var leaf = await data.Steps.Where(row =>
					ownerIds.Contains(row.OwnerId)
					&& !data.Steps.Any(child => child.ParentStepId == row.Id))
				.Select(row => row.Id).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
			// `FirstOrDefaultAsync` yields `Guid.Empty` once no leaf remains.
			if (leaf == Guid.Empty) break;
			// Checkpoint references to the leaf are cleared before the step is deleted.
			await data.ContextCheckpoints
				.Where(row => row.ParentStepId == leaf || row.OwningStepId == leaf)
				.ExecuteUpdateAsync(setter => setter
					.SetProperty(row => row.ParentStepId, row => null)
					.SetProperty(row => row.OwningStepId, row => null), cancellationToken)
				.ConfigureAwait(false);
			await data.Steps.Where(row => row.Id == leaf).ExecuteDeleteAsync(cancellationToken)
				.ConfigureAwait(false);
		}
		// Deletes background state, then history nodes, then any steps still left after the leaf
		// loop.
		await data.BackgroundState.Where(row => ownerIds.Contains(row.OwnerId))
			.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.HistoryNodes.Where(row => ownerIds.Contains(row.OwnerId))
			.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.Steps.Where(row => ownerIds.Contains(row.OwnerId))
			.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		// Checkpoints are removed through their execution context's owner, before those contexts
		// are deleted.
		await data.ContextCheckpoints
			.Where(row => data.ExecutionContexts.Any(context => context.Id == row.ExecutionContextId
				&& ownerIds.Contains(context.OwnerId)))
			.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.ExecutionContexts.Where(row => ownerIds.Contains(row.OwnerId))
			.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		// Child sessions whose parent is being deleted, and that have a parent node, are detached
		// before the parent session rows are deleted.
		await data.Sessions.Where(row => ownerIds.Contains(row.ParentSessionId!.Value))
			.Where(row => row.ParentNodeId != null).ExecuteUpdateAsync(
				setter => setter
					.SetProperty(row => row.ParentSessionId, row => null)
					.SetProperty(row => row.ParentNodeId, row => null),
				cancellationToken)
			.ConfigureAwait(false);
		await data.Sessions.Where(row => ownerIds.Contains(row.Id)).ExecuteDeleteAsync(cancellationToken)
			.ConfigureAwait(false);
	}
}
