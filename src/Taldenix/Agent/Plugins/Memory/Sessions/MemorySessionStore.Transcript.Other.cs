using Taldenix.LocalServices.Contracts;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

// Another version's bodies of MemorySessionStore members, replaced in MemorySessionStore.Transcript.cs; kept out of the build.
public sealed partial class MemorySessionStore
{

    public async Task<StoredToolProjection> RecordToolProjectionAsync(
        ToolProjectionDestination destination,
        ToolResultProjection projection,
        Guid resultId,
        CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateToolProjectionWrite(resultId, destination);
        // Cancellation is checked before encoding, so a cancelled call does no encoding work and
        // opens no transaction.
        cancellationToken.ThrowIfCancellationRequested();
        var (payload, fingerprint) = ToolResultCodec.EncodeProjection(projection);
        var saved = new ToolProjectionRow
        {
            Id = Guid.NewGuid(),
            ToolResultId = resultId,
            ExecutionContextId = destination.ExecutionContextId,
            Destination = System.Text.Json.JsonSerializer.Serialize(destination),
            Payload = payload,
            RetryFingerprint = fingerprint,
        };
        // Everything inside runs in one transaction, so the read of the result, the context check,
        // the duplicate check and the write share one consistent view; a failure anywhere discards
        // the write.
        return await TransactAsync(async (transaction, transactionCancellation) =>
        {
            var resultRead = await transaction.CallAsync<IdArguments, ResultReadRow>(
                ContractNames.Sessions.ReadToolResult,
                new(resultId),
                transactionCancellation).ConfigureAwait(false);
            var result = Row<ToolResultRow>(resultRead.Row);
            // The result must come from the same execution context as the destination; a mismatch
            // is reported as not found, so nothing is revealed about results from other contexts.
            if (result.ExecutionContextId != destination.ExecutionContextId)
                throw new KeyNotFoundException("The tool result does not belong to this continuation.");
            var context = await transaction.CallAsync<IdArguments, ContextResult>(
                ContractNames.Sessions.ReadContext,
                new(destination.ContextId),
                transactionCancellation).ConfigureAwait(false);
            var current = context.Context ?? throw new KeyNotFoundException("The execution context does not belong to this owner.");
            // This throws if the context's compaction state has moved on since the caller captured
            // its configuration and patch, so a projection built against older state is not
            // stored.
            SessionRowCodec.ValidateContextCompactionProgress(
                current.Metadata,
                destination.ContextConfiguration,
                destination.BeforeAttemptStatePatch);
            var existing = await transaction.CallAsync<IdArguments, ToolProjectionRow?>(
                ContractNames.Sessions.ReadToolProjection,
                new(resultId),
                transactionCancellation).ConfigureAwait(false);
            // A projection already stored for this result is returned as is rather than written
            // again, so retrying the call after a lost reply yields the stored row. The new
            // fingerprint goes along with it to be compared against the stored one.
            if (existing is not null)
            {
                return SessionRowCodec.ReadToolProjection(
                    existing,
                    result,
                    destination.ExecutionContextId,
                    destination.ModelId,
                    fingerprint,
                    resultRead.Outcome);
            }
            // Only a result that carries an outcome may be projected; the check sits after the
            // existing-row branch so that a replay of a stored projection is not blocked by it.
            if (resultRead.Outcome is null)
                throw new InvalidOperationException("The tool result has no indivisible continuation decision.");
            await transaction.CallAsync<RecordToolProjectionWithPatchAndReplaySupersessionArguments, RecordToolProjectionWithPatchAndReplaySupersessionResult>(
                ContractNames.Sessions.RecordToolProjection,
                new(
                    Dto(saved),
                    [.. destination.SupersedeProviderReplayToolResultIds]),
                transactionCancellation).ConfigureAwait(false);
            // The row is read back after the write so the caller receives what the store actually
            // persisted, not the locally built row; a null here means the writer reported success
            // without a row.
            var latest = await transaction.CallAsync<IdArguments, ToolProjectionRow?>(
                ContractNames.Sessions.ReadToolProjection,
                new(resultId),
                transactionCancellation).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The indivisible projection writer did not persist the row.");
            return SessionRowCodec.ReadToolProjection(
                latest,
                result,
                destination.ExecutionContextId,
                destination.ModelId,
                fingerprint,
                resultRead.Outcome);
        }, cancellationToken).ConfigureAwait(false);
    }
}
