using System.Data.Common;
using System.Text;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Tools;
using Taldenix.Agent.Host.SessionStore.Format;
using Taldenix.Agent.Sdk.Tools;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Snapshot previews are mutable session-core state; the store encapsulates the whole
    /// preview aggregate and returns only immutable descriptors.
    /// </summary>
    private static async Task<ILookup<Guid, AttachmentPreviewDescriptor>> ResolvePreviewsAsync(
        AgentDbContext data,
        IReadOnlyCollection<Guid> inputIds,
        CancellationToken cancellationToken = default)
    {
        // An empty id list skips the query; the empty lookup answers any key with no previews.
        if (inputIds.Count == 0)
        {
            return Array.Empty<AttachmentPreviewDescriptor>().ToLookup(_ => Guid.Empty);
        }

        // Rows are ordered by link position before grouping, so each input's previews keep that
        // order inside the lookup.
        var rows = await data.PendingPreviewLinks.AsNoTracking()
            .Where(link => inputIds.Contains(link.InputId))
            .Join(
                data.PreviewRecords.AsNoTracking(),
                link => link.PreviewId,
                preview => preview.Id,
                (link, preview) => new { link, preview })
            .OrderBy(joined => joined.link.Position)
            .Select(joined => new
            {
                Holder = joined.link.InputId,
                joined.link.Position,
                Id = joined.preview.Id,
                Name = joined.preview.Name,
                Classification = joined.preview.Classification,
                Status = joined.preview.Status,
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Grouped by the input that holds the link; an input with no linked previews yields an
        // empty sequence.
        return rows.ToLookup(
            row => row.Holder,
            row => new AttachmentPreviewDescriptor(
                row.Id, row.Position, row.Name, row.Classification, row.Status));
    }

    public async Task<StoredContextReplacement> ReplaceContextAsync(
        ContextCommit original,
        InferencePayload proposal,
        CancellationToken cancellationToken = default)
    {
        // requireExistingHistory makes preparation reject a commit that has no prior history to
        // replace.
        SessionRowCodec.PreparedContextCommit prepared = SessionRowCodec.PrepareContextCommit(
            original,
            SessionRowCodec.ResolvePreparedCommitIndex(proposal),
            requireExistingHistory: true);
        // The writer-lock comment below relies on this transaction starting before the session row
        // is read, so the read and the compare-and-swap see the same state.
        await using AgentDbContext data = await SqliteDatabase
            .OpenForMigrationAsync(_databasePath, cancellationToken)
            .ConfigureAwait(false);

        // The transaction holds SQLite's writer lock, so IMMEDIATE keeps deadlock timing
        // deterministic while the CAS rechecks the full durable context before committing.
        await using var transaction = await data.Database
            .BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken)
            .ConfigureAwait(false);
        SessionRow? row = await FindAsync(data, original.SessionId, cancellationToken).ConfigureAwait(false);
        // Loaded with its row version, so a prepared replacement that already exists for this id
        // is reused rather than inserted twice.
        ContextReplacementRow? replacement = await FindReplacementAsync(
            data,
            prepared,
            loadRowVersion: true,
            cancellationToken).ConfigureAwait(false);
        int successorIndex = SessionRowCodec.ResolvePreparedCommitIndex(proposal);
        // With no session row the durable prefix is built from an empty id list.
        if (replacement is not null &&
            SessionRowCodec.SortedDurablePrefixIds(
                row is null ? [] : JsonSerializer.Deserialize<string[]>(row.OriginalSortedHistoryIdsJson) ?? []) is
                { Count: var originalCount } durablePrefix)
        {
            StoredExecutionContext durable = SessionRowCodec.ReadExecution(
                row,
                proposal.ExecutionSession.ExecId,
                proposal.ExecutionSession.ExecutorPosition,
                proposal.Options);
            // An existing replacement must still resolve to the same successor index against the
            // durable history; if the base has moved since it was prepared, reusing it would
            // splice the successor into the wrong place.
            if (SessionRowCodec.ResolvePreparedCommitIndex(
                    original,
                    durable.History,
                    durablePrefix.Count,
                    originalCount) != successorIndex)
            {
                throw new InvalidOperationException(
                    $"replacement {replacement.Id} no longer matches its base");
            }
        }
        SessionRowCodec.RequiredArtifact successor = SessionRowCodec.SuccessorArtifact(proposal, successorIndex);

        // A replacement id seen again must carry the same prepared context and the same successor
        // bytes; anything else is treated as id reuse and rejected.
        if (replacement is not null &&
            (!SessionRowCodec.SamePreparedContext(prepared, replacement) ||
                !SessionRowCodec.SamePreparedSuccessor(replacement, successor)))
        {
            throw SessionRowCodec.ReusedReplacementId();
        }

        var original256 = SessionRowCodec.Sha256(prepared.OriginalJson);
        replacement ??= new ContextReplacementRow
        {
            Id = prepared.Id,
            SessionId = prepared.SessionId,
            BaseExecutorPosition = prepared.BaseExecutorPosition,
            OriginalLength = prepared.OriginalLength,
            OriginalSha256 = original256,
            OriginalJson = Encoding.UTF8.GetBytes(prepared.OriginalJson),
            SuccessorLength = successor.Length,
            SuccessorSha256 = SessionRowCodec.Sha256(successor.Json, successor.OwnerHash),
            SuccessorJson = Encoding.UTF8.GetBytes(successor.Json),
            SuccessorOwnerHash = successor.OwnerHash,
            Outcome = (int)ContextReplacementOutcome.Prepared,
            CreatedUtcTicks = prepared.Now,
            LastRecoveryUtcTicks = prepared.Now,
        };
        // Only the freshly built row has an empty id when it was prepared with one; otherwise the
        // stored row is touched only when every identifying hash, length and successor byte still
        // matches, and the match only advances LastRecoveryUtcTicks.
        if (replacement.Id == Guid.Empty)
        {
            await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await data.ContextReplacements
                .Where(stored => stored.Id == replacement.Id && stored.ExecId == replacement.ExecId &&
                    stored.StartItemHash == replacement.StartItemHash &&
                    stored.BaseExecutorPosition == replacement.BaseExecutorPosition &&
                    stored.OriginalLength == replacement.OriginalLength &&
                    stored.OriginalSha256 == replacement.OriginalSha256 &&
                    stored.SuccessorLength == replacement.SuccessorLength &&
                    stored.SuccessorSha256 == replacement.SuccessorSha256 &&
                    stored.SuccessorJson.SequenceEqual(replacement.SuccessorJson) &&
                    ((stored.SuccessorOwnerHash == null) == (replacement.SuccessorOwnerHash == null)) &&
                    (stored.SuccessorOwnerHash == null || replacement.SuccessorOwnerHash == null ||
                        stored.SuccessorOwnerHash.SequenceEqual(replacement.SuccessorOwnerHash)))
                .ExecuteUpdateAsync(
                    updates => updates.SetProperty(stored => stored.LastRecoveryUtcTicks, prepared.Now),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        int? execPosition = proposal.ExecutionSession.ExecutorPosition;
        ContextReplacementRow? sealed_ = await data.ContextReplacements
            .AsNoTracking()
            .FirstOrDefaultAsync(
                stored => stored.SessionId == prepared.SessionId && stored.Outcome == (int)ContextReplacementOutcome.Accepted &&
                    stored.StartedTurn == proposal.ExecutionSession.TurnId &&
                    stored.ExecId == proposal.ExecutionSession.ExecId && stored.ExecPosition == execPosition,
                cancellationToken)
            .ConfigureAwait(false);
        // An accepted replacement for the same turn, exec id and exec position that is sealed
        // wins: the transaction commits without writing the session and the stored successor is
        // returned.
        if (sealed_ is not null && sealed_.ExecSealed == 1)
        {
            // A sealed synthetic step is immutable; never move the context it replaces.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new StoredContextReplacement(
                replacement.Id,
                replacement.SessionId,
                SessionRowCodec.DecodeCanonicalJson(replacement.SuccessorJson, replacement.SuccessorOwnerHash, "successor"));
        }

        StoredExecutionContext current = SessionRowCodec.ReadExecution(
            row,
            proposal.ExecutionSession.ExecId,
            proposal.ExecutionSession.ExecutorPosition,
            proposal.Options);
        // If the successor slot already holds the prepared entry, an earlier attempt applied this
        // replacement, so the current context is returned as is and the call stays idempotent.
        if (current.History.Count > successorIndex &&
            SessionRowCodec.SameHistoryReference(
                prepared.PreparedHistory[successorIndex],
                current.History[successorIndex]))
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new StoredContextReplacement(replacement.Id, replacement.SessionId, current);
        }

        // Compare-and-swap guard: the live history and total token usage must equal the caller's
        // original, or the swap would overwrite a competing edit.
        if (!current.History.SequenceEqual(original.History) ||
            SessionRowCodec.TotalTokens(current.Usage) != SessionRowCodec.TotalTokens(original.Usage))
        {
            throw new InvalidOperationException($"replacement {replacement.Id} lost its optimistic base");
        }
        // Usage comes from the original commit, not the live row, so the successor history is
        // paired with the usage the caller based it on.
        StoredExecutionContext next = current with { History = prepared.PreparedHistory, Usage = original.Usage };
        // With no session row yet, the prepared history also becomes the original sorted history
        // of the new row.
        if (row is null)
        {
            row = CreateCanonicalRow(
                original.SessionId,
                original.Options,
                prepared.Now,
                next.History,
                originalHistory: next.History,
                next.Usage);
            data.Sessions.Add(row);
        }
        else
        {
            SessionRowCodec.WriteExecution(row, next, prepared.Now);
        }
        // Session and replacement changes are saved together before commit, so a failure leaves
        // neither the moved context nor a half-recorded replacement.
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new StoredContextReplacement(
            replacement.Id,
            replacement.SessionId,
            SessionRowCodec.DecodeCanonicalJson(replacement.SuccessorJson, replacement.SuccessorOwnerHash, "successor"));
    }
}
