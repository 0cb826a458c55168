/*
 * Reads and writes session data through a remote search service, calling named "sessions."
 * operations and converting between row DTOs and stored session objects. Queue, checkpoint and
 * execution-context helpers rebuild snapshots from returned rows, while context payloads are split
 * into a header and entries with SHA-256 hashes for storage. Most public methods check the owner
 * or ids with SessionRowCodec before the remote call, then shape the reply into read-only lists,
 * dictionaries or sets. Reads go through CallAsync; recording a projection runs inside
 * TransactAsync.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Host.Infrastructure.ContextDeltas;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Client;
using ToolResultRows = Taldenix.Search.Contracts.Sessions.ToolResultRows;
using System.Linq;
using System.Text.Json;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

public sealed partial class MemorySessionStore : ISessionStore, IAsyncDisposable
{
    /// <summary>
    /// Inputs are keyed by Id, so duplicate ids throw. Attachments are grouped by InputId, and an
    /// input without attachments gets an empty group. Queue rows are ordered by Sequence, and each
    /// prompt's input is looked up by PromptId, which throws if the input row is absent. The
    /// snapshot is marked paused only when Status equals SessionStatus.Paused.
    /// </summary>
    private static StoredPromptQueueSnapshot QueueOf(QueueSnapshotDto queue)
    {
        var inputs = queue.Inputs.Select(Row<InputDeliveryRow>).ToDictionary(row => row.Id);
        var attachments = queue.Attachments.Select(Row<InputAttachmentRow>).ToLookup(row => row.InputId);
        var prompts = queue.Queue.Select(Row<PromptQueueRow>).OrderBy(row => row.Sequence).Select(row =>
            new StoredQueuedPrompt(SessionRowCodec.ReadInput(inputs[row.PromptId], [.. attachments[row.PromptId].OrderBy(item => item.Index)]), row.State, row.ClaimId)).ToArray();
        return new StoredPromptQueueSnapshot(queue.Status == (int)Taldenix.Agent.Sdk.SessionStatus.Paused, queue.QueueRevision, prompts, queue.QuestionHeld);
    }

    /// <summary>
    /// Single throws unless exactly one returned queue belongs to the owner.
    /// </summary>
    private static StoredPromptQueueSnapshot QueueOf(SessionWriteResult result, Guid owner) =>
        QueueOf(result.Queues.Single(queue => queue.OwnerId == owner));

    private static InferencePayload ReadChain(ContextChainDto chain)
    {
        var delta = Row<ContextDeltaRow>(chain.Delta);
        var entries = new List<(int Index, byte[] Entry)>();
        // Zip pairs indexes and entries by position and drops any surplus on the longer side, so
        // indexes [0, 2] with entries [a, b] give (0, a) and (2, b).
        entries.AddRange(chain.Indexes.Zip(chain.Entries, (index, entry) => (index, entry)));
        return ContextDeltaCodec.Read(delta, entries);
    }

    private static ContextSplitDto Split(InferencePayload payload)
    {
        var content = payload.Content.ToArray();
        // The hash always covers the whole content, even when it is split.
        var hash = SHA256.HashData(content);
        var split = ContextPayloadSplit.Split(content);
        // When no split is found, the full content is stored as the header with a null entries
        // offset and no entries or entry hashes.
        if (split is null) return new ContextSplitDto(payload.Format.Kind, payload.Format.Version, content, null, [], [], content.Length, hash);
        var entries = split.Entries.ToArray();
        return new ContextSplitDto(payload.Format.Kind, payload.Format.Version, split.Header, split.EntriesOffset, entries,
            entries.Select(entry => SHA256.HashData(entry)).ToArray(), content.Length, hash);
    }

    private static StoredContextCheckpoint? CheckpointOf(ContextCheckpointRowDto? row, ContextChainDto? chain,
        InferencePayload? written)
    {
        if (row is null) return null;
        var checkpoint = Row<ContextCheckpointRow>(row);
        // A stored chain takes precedence over the payload just written; with neither, the
        // checkpoint row is treated as corrupt.
        var source = chain is null
            ? written ?? throw new InvalidDataException($"Context checkpoint {row.Id:D} has no stored context.")
            : ReadChain(chain);
        return SessionRowCodec.CheckpointOf(checkpoint, source);
    }

    private static StoredNativeCheckpoint? NativeOf(NativeContextCheckpointRowDto? row, ContextChainDto? chain,
        InferencePayload? written)
    {
        if (row is null) return null;
        var native = Row<NativeContextCheckpointRow>(row);
        // Unlike CheckpointOf this never throws: without a chain, the written payload is used only
        // when the row references a context delta, otherwise the source is null.
        var source = chain is not null ? ReadChain(chain) : row.ContextDeltaId is null ? null : written;
        return SessionRowCodec.NativeCheckpointOf(native, source);
    }

    /// <summary>
    /// The same written payload is offered to both the checkpoint and the native checkpoint.
    /// </summary>
    private static StoredExecutionContext ContextOf(ContextStateDto state, InferencePayload? written = null) =>
        SessionRowCodec.ExecutionContextOf(Row<ExecutionContextRow>(state.Context), CheckpointOf(state.Checkpoint, state.CheckpointContext, written),
            NativeOf(state.Native, state.NativeContext, written));

    public async Task<IReadOnlyList<StoredToolResult>> ReadToolResultsAsync(ConversationOwner owner, Guid? runId = null,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        // A null runId skips validation and is passed to the service as is.
        if (runId is { } id) SessionRowCodec.ValidateId(id);
        var rows = await CallAsync<ToolResultsArguments, ToolResultRows>("sessions.ReadToolResults",
            new ToolResultsArguments(owner.Id, runId), cancellationToken).ConfigureAwait(false);
        return ToolResultsOf(rows, owner);
    }

    public async Task<IReadOnlyDictionary<string, Guid>> ReadToolResultIdsAsync(ConversationOwner owner,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        var rows = await CallAsync<OwnerArguments, ToolResultIdList>("sessions.ReadToolResultIds",
            new OwnerArguments(owner.Id), cancellationToken).ConfigureAwait(false);
        var identifiers = new Dictionary<string, Guid>(StringComparer.Ordinal);
        // Keys compare ordinally, and a repeated invocation id keeps the last row's result id.
        foreach (var row in rows.Results) identifiers[row.InvocationId] = row.ResultId;
        return identifiers;
    }

    public async Task<StoredToolResult?> ReadToolResultAsync(ConversationOwner owner, Guid resultId,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(resultId);
        var rows = await CallAsync<ToolResultArguments, ToolResultRows>("sessions.ReadToolResult",
            new ToolResultArguments(owner.Id, resultId), cancellationToken).ConfigureAwait(false);
        // Gives null when nothing matches and throws if more than one result is returned.
        return ToolResultsOf(rows, owner).SingleOrDefault();
    }

    private static ReadOnlyCollection<StoredToolResult> ToolResultsOf(ToolResultRows rows, ConversationOwner owner)
    {
        // Payload rows are keyed by Id, and every result must find its payload by PayloadId or the
        // lookup throws.
        var payloads = rows.Payloads.Select(Row<ToolResultPayloadRow>).ToDictionary(row => row.Id);
        return Array.AsReadOnly([.. rows.Results.Select(Row<ToolResultRow>).Select(row =>
            SessionRowCodec.ReadToolResult(row, payloads[row.PayloadId].Payload, owner))]);
    }

    public async Task<StoredToolProjection> RecordToolProjectionAsync(Guid resultId, ToolProjectionDestination destination,
        ToolResultProjection projection, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateToolProjectionWrite(resultId, destination);
        // Cancellation is checked before the projection is encoded and the row is built.
        cancellationToken.ThrowIfCancellationRequested();
        var (structured, instructions) = ToolResultCodec.EncodeProjection(projection);
        // Each call creates a new projection id. The destination is stored as JSON, and the
        // instructions part of the encoded projection is stored as the retry fingerprint.
        var saved = new ToolProjectionRow
        {
            Id = Guid.NewGuid(),
            ToolResultId = resultId,
            ExecutionContextId = destination.ExecutionContextId,
            Destination = JsonSerializer.Serialize(destination),
            Payload = structured,
            RetryFingerprint = instructions
        };
        // The prepared row, destination and projection go to ReadProjectionFromTransaction, which
        // produces the returned projection within the transaction.
        return await TransactAsync(async (transaction, innerToken) =>
        {
            return await ReadProjectionFromTransaction(transaction, destination, saved, projection, innerToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<StoredToolProjection>> ReadToolProjectionsAsync(Guid resultId,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(resultId);
        var rows = await CallAsync<IdArguments, ProjectionList>("sessions.ReadToolProjections",
            new IdArguments(resultId), cancellationToken).ConfigureAwait(false);
        // Projections come back in the order the service returns them, wrapped read-only.
        return Array.AsReadOnly([.. rows.Projections.Select(row => SessionRowCodec.ReadToolProjection(Row<ToolProjectionRow>(row)))]);
    }

    public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<StoredToolProjection>>> ReadToolProjectionsAsync(
        IReadOnlyCollection<Guid> resultIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resultIds);
        foreach (var resultId in resultIds) SessionRowCodec.ValidateId(resultId);
        // Ids are all validated first, then deduplicated so each one is sent once.
        var rows = await CallAsync<IdsArguments, ProjectionList>("sessions.ReadToolProjectionsOfResults",
            new IdsArguments([.. resultIds.Distinct()]), cancellationToken).ConfigureAwait(false);
        // Results without projections are absent from the dictionary.
        return rows.Projections.Select(row => Row<ToolProjectionRow>(row)).GroupBy(row => row.ToolResultId)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<StoredToolProjection>)Array.AsReadOnly(
                [.. group.Select(SessionRowCodec.ReadToolProjection)]));
    }

    public async Task SavePromptOriginalsAsync(ConversationOwner owner, IReadOnlyDictionary<Guid, InferencePayload> originals,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner); ArgumentNullException.ThrowIfNull(originals);
        // One row is built per entry, with the dictionary key as the prompt unit id. An empty
        // dictionary still makes the call with no rows.
        var rows = originals.Select(pair => Dto<ContextPromptOriginalRowDto>(SessionRowCodec.WritePromptOriginal(owner, pair.Key, pair.Value))).ToArray();
        await CallAsync<SaveOriginalsArguments, NoResult>("sessions.SavePromptOriginals", new SaveOriginalsArguments(owner.Id, rows), cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlySet<Guid>> ReadPromptOriginalUnitsAsync(ConversationOwner owner, IReadOnlyCollection<Guid> unitIds, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner); ArgumentNullException.ThrowIfNull(unitIds);
        // The reply is the subset of the given unit ids that the service reports for this owner.
        var ids = await CallAsync<OwnerIdsArguments, IdList>("sessions.ReadPromptOriginalUnits",
            new OwnerIdsArguments(owner.Id, unitIds.ToArray()), cancellationToken).ConfigureAwait(false);
        // Duplicate ids from the service collapse in the set.
        return ids.Ids.ToHashSet();
    }

    public async Task<IReadOnlySet<Guid>> ReadContextMediaSourcesAsync(IReadOnlyCollection<Guid> sourceIds, CancellationToken cancellationToken = default)
    {
        // Only null is checked here; source ids are not validated and there is no owner scope.
        ArgumentNullException.ThrowIfNull(sourceIds);
        var ids = await CallAsync<IdsArguments, IdList>("sessions.ReadContextMediaSources", new IdsArguments(sourceIds.ToArray()), cancellationToken).ConfigureAwait(false);
        return ids.Ids.ToHashSet();
    }
}
