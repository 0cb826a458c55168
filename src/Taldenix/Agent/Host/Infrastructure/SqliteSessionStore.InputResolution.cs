/*
 * Implements the claiming, recovery, editing and saving operations of the SQLite session store.
 * Most operations open their own AgentDbContext with the store's path and credentials and begin a
 * transaction. They then change tracked rows or run immediate bulk deletes, and finish with
 * SaveChangesAsync followed by a commit. A DbUpdateConcurrencyException, or a DbException that
 * IsConflict accepts, is rethrown as SessionStoreConcurrencyException. Queue claims stamp one
 * claim id on both the queue row and the delivery attempt, and uncertain-input resolution later
 * matches the two by that id. The whole-session saves replace message rows, bump the revision
 * counters and mark affected provider cache checkpoints invalid.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Stores sessions in one SQLite database, one row per session. Histories, prompt queues, input staging, interactions, preview references, and attributed usage are structured EF rows inside the same durable session save.
/// </summary>
public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Claims up to maximum queue slots for one owner in whole batches, in sequence order. Each
    /// claimed row gets a fresh claim id and the shared expiry, and the last accepted delivery
    /// attempt is marked claimed with the same values.
    /// </summary>
    public async Task<IReadOnlyList<StoredPromptClaim>> ClaimNextBatchAsync(ConversationOwner owner, int maximum, TimeSpan claimLifetime, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // The clock value stamps ClaimExpiresAt and ClaimedAt, so a default value is rejected
        // before any database work.
        if (maximum <= 0) throw new ArgumentOutOfRangeException(nameof(maximum));
        if (now == default) throw new ArgumentException("A clock value is required.", nameof(now));
        // One context and one transaction hold the reads and the claim writes, so they commit
        // together.
        await using var data = new AgentDbContext(path, credentials);
        await using var tx = await data.Database.BeginTransactionAsync(cancellationToken);
        // This first read only finds which batches sit at the head of the queue; Take can cut a
        // batch in the middle, so the full batches are reloaded below.
        var queued = await data.PromptQueue.Where(row => row.OwnerId == owner.Id && row.State == PromptState.Queued).OrderBy(row => row.SequenceNumber).Take(maximum).ToListAsync(cancellationToken);
        // An empty queue commits the read-only transaction and returns an empty list.
        if (queued.Count == 0) { await tx.CommitAsync(cancellationToken); return []; }
        // A patch preview link requires its queued patch item: choose only the longest prefix of whole clique batches that fits the remaining capacity. This never partially consumes a batch and preserves queue order.
        var loadedBatchIds = queued.Select(row => row.BatchId).ToHashSet();
        // Example: maximum 3 and queued rows A1, A2, B1, where batch B also has B2. loadedBatchIds
        // is {A, B}, and the reload below returns A1, A2, B1, B2.
        var batchIds = await data.PromptQueue.Where(row => row.OwnerId == owner.Id && row.State == PromptState.Queued && loadedBatchIds.Contains(row.BatchId)).Select(row => row.BatchId).Distinct().ToListAsync(cancellationToken);
        queued = await data.PromptQueue.Where(row => row.OwnerId == owner.Id && row.State == PromptState.Queued && loadedBatchIds.Contains(row.BatchId)).OrderBy(row => row.SequenceNumber).ToListAsync(cancellationToken);
        // Collects the preview ids linked to any prompt of this owner, whatever the prompt's
        // state, and the content part ids of those preview messages; that set is passed unchanged
        // into every claim.
        var previews = await data.PendingPreviewLinks.Where(link => data.PromptQueue.Any(row => row.PromptId == link.InputId && row.OwnerId == owner.Id)).Select(link => link.PreviewId).Distinct().ToListAsync(cancellationToken);
        // With no previews the message query is skipped and an empty set is used.
        var preserved = previews.Count == 0 ? new HashSet<Guid>() : (await data.Messages.Where(row => row.OwnerId == owner.Id && previews.Contains(row.MessageId)).SelectMany(row => row.Content.Select(part => part.Id)).ToListAsync(cancellationToken)).ToHashSet();
        var selectedBatches = new HashSet<Guid>();
        // The next batch's position equals selectedBatches.Count because each accepted batch is
        // added once and the loop stops at the first batch that does not fit.
        while (selectedBatches.Count < batchIds.Count)
        {
            var batchId = batchIds[selectedBatches.Count];
            var snapshot = queued.Where(row => row.BatchId == batchId).OrderBy(row => row.BatchIndex).ToArray();
            // SingleOrDefault throws if more than one preview link points at prompts of the same
            // batch.
            var preview = await data.PendingPreviewLinks.Where(link => snapshot.Select(row => row.PromptId).Contains(link.InputId)).SingleOrDefaultAsync(cancellationToken);
            var patch = preview is null ? null : await data.Messages.Where(row => row.OwnerId == owner.Id && row.MessageId == preview.PreviewId).SelectMany(row => row.Content).OfType<PreviewContent.PatchPreview>().SingleOrDefaultAsync(cancellationToken);
            // A batch costs its row count, plus the operation count and one when a patch preview
            // is linked. Example: 2 rows and a patch with 3 operations cost 6; with 5 slots left
            // the loop stops.
            var cost = snapshot.Length + (patch is null ? 0 : patch.Operations.Length + 1);
            // Stopping at the first misfit keeps the selection a prefix, so a later smaller batch
            // is never taken ahead of it.
            if (cost > maximum) break;
            // maximum now holds the remaining capacity.
            maximum -= cost;
            selectedBatches.Add(batchId);
        }
        // If even the first batch is too large, nothing is claimed and the empty transaction is
        // committed.
        if (selectedBatches.Count == 0) { await tx.CommitAsync(cancellationToken); return []; }
        // Every claim made in this call shares one expiry.
        DateTimeOffset expiresAt = now + claimLifetime;
        var claims = new List<StoredPromptClaim>();
        // Take(selectedBatches.Count) replays the selected prefix in the same order the loop
        // accepted it.
        foreach (var batchId in batchIds.Take(selectedBatches.Count))
        foreach (var row in queued.Where(body => body.BatchId == batchId).OrderBy(body => body.BatchIndex))
        {
            // A row whose cancellation gate is set stays Queued with no claim id and yields no
            // claim, although its batch already used capacity.
            var gate = await data.PromptCancellationGates.SingleOrDefaultAsync(prompt => prompt.PromptId == row.PromptId && prompt.OwnerId == owner.Id, cancellationToken);
            if (gate?.Cancelled == true) continue;
            // The claim id is written to both the queue row and the attempt, so
            // ApplyInputResolutionAsync can match them later.
            Guid claimId = Guid.NewGuid();
            row.State = PromptState.Claimed;
            row.ClaimId = claimId;
            row.ClaimExpiresAt = expiresAt;
            claims.Add(new(owner, row.PromptId, claimId, row.BatchId, row.BatchIndex, preserved) { ClaimExpiresAt = expiresAt });
            // SingleAsync throws if a queued prompt has no delivery row for this owner.
            var input = await data.InputDeliveries.SingleAsync(body => body.Id == row.PromptId && body.OwnerId == owner.Id, cancellationToken);
            var attempts = SessionRowCodec.Decode<List<InputSubmissionAttempt>>(input.Attempts);
            // Only the most recent accepted attempt is updated; if none is accepted, the list is
            // written back unchanged.
            int last = attempts.FindLastIndex(body => body.Acceptance == InputAcceptance.Accepted);
            if (last >= 0) attempts[last] = attempts[last] with { Consumption = InputConsumption.Claimed, ClaimId = claimId, ClaimedAt = now, ClaimExpiresAt = expiresAt };
            input.Attempts = JsonSerializer.Serialize(attempts);
        }
        // Changes are saved only when at least one claim was made, but the transaction is
        // committed in both cases.
        if (claims.Count > 0) await data.SaveChangesAsync(cancellationToken); await tx.CommitAsync(cancellationToken);
        return claims;
    }

    /// <inheritdoc />
    public async Task<bool> ResolveInputSubmissionAsync(ConversationOwner owner, Guid promptId, PromptResolution resolution, CancellationToken cancellationToken)
        => await ResolveWithSessionAsync(owner, promptId, async (data, session) => await ApplyInputResolutionAsync(data, session, promptId, resolution, null, cancellationToken), cancellationToken);

    /// <remarks>
    /// This is the recovery-preserving submit: reconcile the submission and replace the stored message as one save.
    /// </remarks>
    public async Task<bool> ReconcileInputSubmissionAsync(ConversationOwner owner, Guid promptId, PromptResolution resolution, ConversationMessage edited, AttachmentOmission omission, CancellationToken cancellationToken)
    {
        // The edited message overwrites the stored row with the prompt's id, so its owner and
        // message id must match the request.
        if (edited is null || edited.OwnerId != owner.Id || edited.MessageId != promptId) throw new ArgumentException("The edited submission does not belong to the requested owner and prompt.", nameof(edited));
        // Only a user-sourced message with the user role can take the place of the uncertain
        // submission.
        if (edited.Source != MessageSource.User || edited.Role != AgentRole.User) throw new ArgumentException("Only an edited user message can replace an uncertain submission.", nameof(edited));
        ArgumentNullException.ThrowIfNull(omission);
        // Encoding runs before the transaction opens, so an encoding failure happens before any
        // database work.
        var document = SessionRowCodec.Encode(edited);
        return await ResolveWithSessionAsync(owner, promptId, async (data, session) =>
        {
            // The stored message is replaced only when the resolution applied; a false result
            // saves nothing.
            if (!await ApplyInputResolutionAsync(data, session, promptId, resolution, omission, cancellationToken)) return false;
            // Update marks the whole row modified, so it is written in the same SaveChanges call
            // as the resolution.
            data.Messages.Update(document);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Shared wrapper for both resolution entry points. It opens the context and transaction, loads
    /// the session, and runs the callback. A false result returns without saving, and the
    /// uncommitted transaction is rolled back when it is disposed. A true result saves and commits.
    /// </summary>
    private async Task<bool> ResolveWithSessionAsync(ConversationOwner owner, Guid promptId, Func<AgentDbContext, IInputQueueOwner, Task<bool>> applyAsync, CancellationToken cancellationToken)
    {
        await using var data = new AgentDbContext(path, credentials);
        await using var tx = await data.Database.BeginTransactionAsync(cancellationToken);
        // Only the queue owner is used here; the session metadata and context parts are discarded.
        var (_, _, session) = await LoadSessionAsync(data, owner, cancellationToken);
        if (!await applyAsync(data, session)) return false;
        // Only DbExceptions that IsConflict recognises become concurrency errors, carrying the
        // session's revision and cache epoch; any other exception propagates unchanged.
        try { await data.SaveChangesAsync(cancellationToken); await tx.CommitAsync(cancellationToken); return true; } catch (DbUpdateConcurrencyException) { throw new SessionStoreConcurrencyException("The session changed while input recovery was resolved.", session.Revision, session.ProviderCacheEpoch); } catch (DbException exception) when (IsConflict(exception)) { throw new SessionStoreConcurrencyException("The session changed while input recovery was resolved.", session.Revision, session.ProviderCacheEpoch); }
    }

    /// <summary>
    /// Applies one explicit resolution to an uncertain queued input. It requires the queue row to
    /// be Uncertain and finds the attempt carrying the row's claim id, which must itself still be
    /// Uncertain.
    /// </summary>
    private async Task<bool> ApplyInputResolutionAsync(AgentDbContext data, IInputQueueOwner session, Guid promptId, PromptResolution resolution, AttachmentOmission? omission, CancellationToken cancellationToken)
    {
        // Reconciliation is compensating: a known acceptance or consumption is never erased, except for explicitly discarded bytes.
        PromptQueueRow? queued = await data.PromptQueue.SingleOrDefaultAsync(row => row.PromptId == promptId, cancellationToken);
        // A missing row also fails this check, because null is never Uncertain.
        if (queued?.State != PromptState.Uncertain) throw new SessionStoreConcurrencyException("Only an uncertain queued input can be reconciled.");
        InputDeliveryRow input = await RequiredInputAsync(data, session.Owner, promptId, cancellationToken);
        var attempts = SessionRowCodec.Decode<List<InputSubmissionAttempt>>(input.Attempts);
        // The claim id written during claiming is the only link between the queue row and its
        // attempt.
        int selected = attempts.FindIndex(attempt => attempt.ClaimId == queued.ClaimId);
        if (selected < 0 || attempts[selected].Acceptance != InputAcceptance.Uncertain) throw new InvalidDataException("The uncertain queue item has no matching submission attempt.");
        switch (resolution)
        {
            // Confirmed acceptance removes the queue row. Input bytes are released only when the
            // attempt already records an outcome: a Consumed outcome uses the caller's omission,
            // and any other outcome uses PreserveAll.
            case PromptResolution.ConfirmedAccepted:
                attempts[selected] = attempts[selected] with { Acceptance = InputAcceptance.Accepted };
                data.PromptQueue.Remove(queued);
                // omission is null when this is reached from ResolveInputSubmissionAsync.
                if (attempts[selected].Outcome is InputRunOutcome outcome) await ReleaseInputBytesAsync(data, input, outcome == InputRunOutcome.Consumed ? omission : AttachmentOmission.PreserveAll, cancellationToken);
                input.Diagnostic = "Acceptance explicitly confirmed; consumption is recorded separately.";
                break;
            // Confirmed rejection returns the row to Queued with no claim id, so a later
            // ClaimNextBatchAsync can claim it again.
            case PromptResolution.ConfirmedRejected:
                attempts[selected] = attempts[selected] with { Acceptance = InputAcceptance.Rejected };
                queued.State = PromptState.Queued;
                queued.ClaimId = null;
                input.Diagnostic = "Rejection explicitly confirmed; input is pending.";
                break;
            // The attempt keeps its Uncertain acceptance; only the queue row is reset for another
            // claim.
            case PromptResolution.RetryRequested:
                // Allowed but explicit in the contract: repeat the bounded, acknowledged operation and retain all attempt facts.
                queued.State = PromptState.Queued;
                queued.ClaimId = null;
                input.Diagnostic = "Retry explicitly requested despite unknown prior acceptance; prior attempts are retained.";
                break;
            // Discarding sets the flag, removes the queue row and releases bytes according to the
            // caller's omission.
            case PromptResolution.Discarded:
                input.Discarded = true;
                data.PromptQueue.Remove(queued);
                await ReleaseInputBytesAsync(data, input, omission, cancellationToken);
                input.Diagnostic = "Input explicitly discarded; previous external effects are not undone.";
                break;
        }
        // The attempt list is written back for every case.
        input.Attempts = JsonSerializer.Serialize(attempts);
        // Bumping QueueRevision lets a concurrent save of the same queue owner be detected when
        // changes are saved.
        session.QueueRevision++;
        return true;
    }

    /// <inheritdoc />
    public async Task<bool> ReplaceQueuedInputAsync(ConversationOwner owner, Guid promptId, IReadOnlyList<int> keptAttachments, string? text, CancellationToken cancellationToken)
    {
        // Rewrites a still-queued user input. The text is replaced, and the listed attachments are
        // kept and renumbered 0..n-1 in list order along with their preview links. Previews whose
        // links were dropped are deleted. Returns false when the prompt is not queued or the input
        // is not user-originated.
        await using var data = new AgentDbContext(path, credentials);
        await using var tx = await data.Database.BeginTransactionAsync(cancellationToken);
        // Read without tracking, because only the state is checked and the queue row is never
        // modified here.
        PromptQueueRow? prompt = await data.PromptQueue.AsNoTracking().SingleOrDefaultAsync(row => row.OwnerId == owner.Id && row.PromptId == promptId, cancellationToken);
        if (prompt?.State != PromptState.Queued) return false;
        InputDeliveryRow? input = await data.InputDeliveries.SingleOrDefaultAsync(row => row.OwnerId == owner.Id && row.Id == promptId, cancellationToken);
        // A missing delivery row also returns false, since null is never User.
        if (input?.Kind != InputOriginKind.User) return false;
        // The kept indexes refer to positions in this ordered snapshot, which is taken before the
        // rows are deleted below.
        InputAttachmentRow[] attachments = await data.InputAttachments.AsNoTracking().Where(row => row.InputId == promptId).OrderBy(row => row.Index).ToArrayAsync(cancellationToken);
        // Every index is checked before any write, so an invalid index leaves the input untouched.
        if (keptAttachments.Any(index => index < 0 || index >= attachments.Length)) throw new ArgumentOutOfRangeException(nameof(keptAttachments), "A kept attachment index names no attachment of the prompt.");
        // Only a still-queued input reaches this point, so no run has ever consumed its text or the dropped previews: pruning is by attachment position alone and raw file data is never exposed.
        List<PendingPreviewLinkRow> links = await data.PendingPreviewLinks.AsNoTracking().Where(link => link.InputId == promptId).ToListAsync(cancellationToken);
        input.Text = text;
        // ExecuteDeleteAsync runs immediately inside the transaction, whereas the rows added below
        // are inserted only at SaveChanges.
        await data.InputAttachments.Where(row => row.InputId == promptId).ExecuteDeleteAsync(cancellationToken);
        await data.PendingPreviewLinks.Where(link => link.InputId == promptId).ExecuteDeleteAsync(cancellationToken);
        var kept = new HashSet<Guid>();
        // Example: stored attachments 0, 1, 2 and keptAttachments [2, 0] produce a new row 0
        // copied from old 2 and a new row 1 copied from old 0. Their links are re-keyed to
        // positions 0 and 1.
        for (int index = 0; index < keptAttachments.Count; index++)
        {
            InputAttachmentRow attachment = attachments[keptAttachments[index]];
            data.InputAttachments.Add(new InputAttachmentRow { InputId = promptId, Index = index, Kind = attachment.Kind, FileName = attachment.FileName, Data = attachment.Data });
            // The old link is found by the original attachment's Index, not by its new position.
            PendingPreviewLinkRow? link = links.FirstOrDefault(row => row.Position == attachment.Index);
            if (link is not null) { data.PendingPreviewLinks.Add(new PendingPreviewLinkRow { InputId = promptId, Position = index, PreviewId = link.PreviewId }); kept.Add(link.PreviewId); }
        }
        // Only previews that were linked before and were not carried forward are passed for
        // deletion.
        await DeleteUnlinkedPreviewsAsync(data, links.Select(link => link.PreviewId).Where(id => !kept.Contains(id)).ToList(), cancellationToken);
        // The queue owner is loaded, or created, so its revision can be bumped for this edit.
        IInputQueueOwner session = await GetOrCreateInputQueueAsync(data, owner, cancellationToken);
        session.QueueRevision++;
        try { await data.SaveChangesAsync(cancellationToken); await tx.CommitAsync(cancellationToken); return true; } catch (DbUpdateConcurrencyException) { throw new SessionStoreConcurrencyException("The input queue changed while the queued input was edited.", session.QueueRevision); } catch (DbException exception) when (IsConflict(exception)) { throw new SessionStoreConcurrencyException("The input queue changed while the queued input was edited.", session.QueueRevision); }
    }

    /// <inheritdoc />
    public async Task UpdateSessionMetadataAsync(ConversationOwner owner, string? name, string? describe, long expectedRevision, CancellationToken cancellationToken)
    {
        // The name must contain no control characters and fit in 1024 UTF-8 bytes; describe is not
        // checked here.
        if (name is not null && InputCodec.InspectControls(name) is not InputControlFinding.None) throw new ArgumentException("The session name cannot contain control characters.", nameof(name));
        // Example: 400 characters of 3 bytes each encode to 1200 bytes and are rejected.
        if (name is not null && Encoding.UTF8.GetByteCount(name) > 1024) throw new ArgumentException("The session name cannot exceed 1024 UTF-8 bytes.", nameof(name));
        // Databases whose schema signature has reached NameColumns are updated through EF; older
        // ones are updated through the raw SQL below.
        if (await LoadSignatureAsync(path, cancellationToken) >= SchemaSignature.NameColumns)
        {
            await using AgentDbContext data = new(path, credentials);
            await using IDbContextTransaction tx = await data.Database.BeginTransactionAsync(cancellationToken);
            IInputQueueOwner target = await GetOrCreateInputQueueAsync(data, owner, cancellationToken);
            // Optimistic check: the caller's expected revision must equal the stored revision
            // before anything is written.
            if (target.Revision != expectedRevision) throw new SessionStoreConcurrencyException("The session changed before client metadata could be saved.", actual: target.Revision);
            target.ClientSetName = name;
            target.ClientSetDescribe = describe;
            // checked arithmetic throws OverflowException instead of wrapping at long.MaxValue.
            target.Revision = checked(target.Revision + 1);
            try { await data.SaveChangesAsync(cancellationToken); await tx.CommitAsync(cancellationToken); }
            catch (DbUpdateConcurrencyException) { throw new SessionStoreConcurrencyException("The session changed before client metadata could be saved.", actual: target.Revision); }
            catch (DbException exception) when (IsConflict(exception)) { throw new SessionStoreConcurrencyException("The session changed before client metadata could be saved.", actual: target.Revision); }
            return;
        }
        // The revision is matched in the WHERE clause, so a stale expected revision updates zero
        // rows instead of overwriting newer metadata.
        const string sql = """
            UPDATE session
            SET client_set_name = @name, client_set_describe = @describe, revision = revision + 1
            WHERE owner_id = @ownerId AND artifact = 'live' AND conv_id = @owner AND revision = @revision;
            """;
        // When the sharing table names an owning database, that file is opened in place of this
        // store's path.
        string? owningPath = await SharingTable.FindOwningPathAsync(path, cancellationToken);
        await using SqliteConnection connection = new((owningPath ?? path) + ";Mode=ReadWriteCreate");
        await connection.OpenAsync(cancellationToken);
        // busy_timeout makes SQLite wait up to 5000 ms for a lock before reporting the database as
        // busy.
        await using (SqliteCommand pragma = connection.CreateCommand()) { pragma.CommandText = "PRAGMA busy_timeout = 5000"; await pragma.ExecuteNonQueryAsync(cancellationToken); }
        // Credentials are applied to the connection before the update statement runs.
        if (credentials is not null) await new SqliteStorageCredentialSetup().ApplyAsync(connection, credentials, cancellationToken);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        // A null name or description is bound as DBNull, which stores SQL NULL.
        command.Parameters.Add("@name", SqliteType.Text, name?.Length ?? 0).Value = (object?)name ?? DBNull.Value;
        command.Parameters.Add("@describe", SqliteType.Text, describe?.Length ?? 0).Value = (object?)describe ?? DBNull.Value;
        command.Parameters.Add("@ownerId", SqliteType.Text, owner.Id.Length).Value = owner.Id;
        command.Parameters.Add("@owner", SqliteType.Text, owner.Value.Length).Value = owner.Value;
        command.Parameters.Add("@revision", SqliteType.Integer).Value = expectedRevision;
        int updated = await command.ExecuteNonQueryAsync(cancellationToken);
        // Zero updated rows is treated as a conflict; the reported revision is derived as
        // expectedRevision + 1, not read from the database.
        if (updated == 0) throw new SessionStoreConcurrencyException("The session changed before client metadata could be saved.", actual: expectedRevision + 1);
    }

    /// <inheritdoc />
    public async Task SaveCompactedAsync(ConversationOwner owner, IReadOnlyList<ConversationMessage> messages, IReadOnlyList<ExecutionModuleDescriptor> modules, Guid compactEntryId, AttachmentOmission omission, CancellationToken cancellationToken)
    {
        // Saves a compacted history. It checks the compact entry and updates retention on tracked
        // attachments. It replaces the message rows and removes the compact entry's links to kept
        // messages. Then it bumps the session counters and invalidates affected cache checkpoints
        // in one transaction.
        await using var data = new AgentDbContext(path, credentials);
        await using var tx = await data.Database.BeginTransactionAsync(cancellationToken);
        var (meta, _, session) = await LoadSessionAsync(data, owner, cancellationToken);
        ConversationRow row = await data.Conversations.AsNoTracking().SingleAsync(conversation => conversation.OwnerId == owner.Id, cancellationToken);
        // The epoch is captured as text before the increment below, so checkpoints of that epoch
        // can be excluded from invalidation.
        string epochBefore = row.CacheEpoch.ToString();
        // The compact entry must be present as an Analyzer-sourced assistant message that carries
        // an AnalysisSummary part.
        if (!messages.Any(message => message.MessageId == compactEntryId && message.Role == AgentRole.Assistant && message.Source == MessageSource.Analyzer && message.Content.OfType<MessageContent.AnalysisSummary>().Any()))
            throw new InvalidDataException("The relocated compact entry must be the selected assistant summary.");
        // ToDictionary throws if two attachment parts share an AttachmentId.
        Dictionary<Guid, MessageContent.AttachmentContent> attachments = messages.SelectMany(message => message.Content).OfType<MessageContent.AttachmentContent>().ToDictionary(content => content.AttachmentId);
        // Only attachment rows already tracked by this context are considered, not every stored
        // attachment.
        foreach (InputAttachmentRow attachment in data.InputAttachments.Local)
            if (attachments.TryGetValue(attachment.AttachmentId, out MessageContent.AttachmentContent? content))
                Retain(attachment, content, omission);
        // keep holds the message ids that survive; bound holds the epoch keys of the new documents
        // for checkpoint invalidation.
        var documents = messages.Select(message => SessionRowCodec.Encode(message)).ToList();
        var keep = documents.Select(row => row.MessageId).ToHashSet();
        var bound = documents.Select(row => row.EpochKey).ToHashSet();
        meta.Modules = SessionRowCodec.Encode(modules);
        // Rows absent from the new list are deleted immediately; the rows that remain are then
        // updated in place or added.
        await data.Messages.Where(row => row.OwnerId == owner.Id && !keep.Contains(row.MessageId)).ExecuteDeleteAsync(cancellationToken);
        foreach (var document in documents)
        {
            MessageRow? existing = await data.Messages.FindAsync([owner.Id, document.MessageId], cancellationToken);
            // A found row gets the new values copied onto the tracked entity; otherwise the
            // document is inserted.
            if (existing is null) data.Messages.Add(document); else data.Entry(existing).CurrentValues.SetValues(document);
        }
        // Links from the compact entry to previews that are still kept messages are removed.
        await data.PendingPreviewLinks.Where(link => link.InputId == compactEntryId && keep.Contains(link.PreviewId)).ExecuteDeleteAsync(cancellationToken);
        await DeleteUnlinkedPreviewsAsync(data, keep, cancellationToken);
        session.ProviderCacheEpoch++; session.ProviderExtensionCounter = 0; session.Revision++; session.ModuleRevision++;
        // Only tracked checkpoints of this owner are marked, and only those whose epoch differs
        // from the pre-save epoch and appears among the new documents' epoch keys.
        foreach (ProviderCacheCheckpointRow stale in data.ProviderCacheCheckpoints.Local.Where(checkpoint => checkpoint.OwnerId == owner.Id && checkpoint.Epoch != epochBefore && bound.Contains(checkpoint.Epoch))) stale.Invalid = true;
        try { await data.SaveChangesAsync(cancellationToken); await tx.CommitAsync(cancellationToken); } catch (DbUpdateConcurrencyException) { throw new SessionStoreConcurrencyException("The session changed while a compact relocation was saved.", session.Revision, session.ProviderCacheEpoch); } catch (DbException exception) when (IsConflict(exception)) { throw new SessionStoreConcurrencyException("The session changed while a compact relocation was saved.", session.Revision, session.ProviderCacheEpoch); }
    }

    /// <summary>
    /// Advances the skill exposure ledger by one turn per ordered group of observations. It writes
    /// the ledger's considered values back to the session row and tracked module rows. It then adds
    /// advancement rows with their recovered exposure rows and appends one usage summary per group.
    /// </summary>
    private static async ValueTask AdvanceSkillTurnsAsync(AgentDbContext data, SessionRow meta, IReadOnlyList<AttributedUsage> observations, CancellationToken cancellationToken)
    {
        var exposure = SessionRowCodec.Decode<Taldenix.Agent.Sdk.SkillExposureLedger>(meta.SkillExposure);
        var orders = new SkillOrderValidation().OrderObservations(meta.ModuleRevision, observations);
        var advancements = new List<SkillTurnAdvancement>();
        // Every group uses the activation order of the first observation; observations[0] is read
        // only when at least one group exists.
        foreach (AttributedUsage[] order in orders) advancements.Add(exposure.AdvanceTurn(order.Select(observation => observation.Descriptor), order.Select(observation => new SkillTurnUsage(observation.SkillCatalog.FormatVersion, observation.SkillCatalog.Skills, observation.SkillsSent)).ToArray(), observations[0].SkillCatalog.ActivationOrder));
        meta.SkillRevision = exposure.LastConsideredCatalogRevision; meta.SkillCatalogId = exposure.ConsideredCatalogId; meta.SkillCatalogFormatVersion = exposure.ConsideredCatalogFormatVersion; meta.SkillActivationOrder = exposure.ConsideredActivationOrder;
        meta.RuntimeSkillCatalogRevision = exposure.RuntimeCatalogRevision;
        meta.SkillExposure = SessionRowCodec.Encode(exposure);
        // Every tracked execution module row takes the ledger's runtime catalog revision.
        foreach (ExecutionModuleRow module in data.ExecutionModules.Local) module.RuntimeSkillCatalogRevision = exposure.RuntimeCatalogRevision;
        foreach (SkillTurnAdvancement advancement in advancements)
        {
            SkillTurnAdvancementRow row = new() { OwnerId = meta.OwnerId, Sequence = advancement.Sequence, Turn = advancement.Turn.Encoded(), RequestId = advancement.Request.RequestId };
            data.SkillTurnAdvancements.Add(row);
            // Recovered skill ids are sorted with the ordinal canonicalizer, and Position is each
            // id's index in that sorted order.
            row.RecoveredExposure.AddRange(advancement.RecoveredExposureSkillIds.OrderBy(Format.SkillCatalogCanonicalizer.Ordinal).Select((id, index) => new SkillTurnRecoveredExposureRow { OwnerId = meta.OwnerId, Sequence = advancement.Sequence, Position = index, SkillId = id }));
        }
        // One summary per group takes the descriptor and response id of its first observation and
        // sums the group's tokens. Example: inputs of 100 and 40 give 140 input tokens.
        if (orders.Count > 0) await AppendMetadataAsync(data, meta, orders.Select(order => new MessageMetadataKeys.UsageSummary(order[0].Descriptor, order[0].ResponseId, order.Sum(body => body.InputTokens), order.Sum(body => body.OutputTokens))).ToArray(), cancellationToken);
    }

    /// <inheritdoc />
    public async Task SaveAllAsync(ConversationOwner owner, IReadOnlyList<ConversationMessage> messages, IReadOnlyList<ExecutionModuleDescriptor> modules, IReadOnlyList<IClaimedPromptQueueOwner> claims, AttachmentOmission omission, CancellationToken cancellationToken, IReadOnlyList<AttributedUsage> observations)
    {
        // Saves a full agent step in one transaction. It replaces messages, modules and metadata,
        // records usage and advances the skill turns. It completes or cancels each claim, syncs
        // the queue and trims orphaned bodies, then updates retention on newly added attachments.
        // Finally it bumps counters and invalidates checkpoints.
        await using var data = new AgentDbContext(path, credentials);
        await using var tx = await data.Database.BeginTransactionAsync(cancellationToken);
        var (meta, context, session) = await LoadSessionAsync(data, owner, cancellationToken);
        ConversationRow row = await data.Conversations.AsNoTracking().SingleAsync(conversation => conversation.OwnerId == owner.Id, cancellationToken);
        string epochBefore = row.CacheEpoch.ToString();
        context.Messages.ReplaceAll(messages);
        session.UpdateExecutionDescriptors(modules);
        foreach (AttributedUsage observation in observations)
        {
            // Observations whose response id already has a usage summary are skipped to avoid
            // double counting; a null response id is always recorded.
            if (observation.ResponseId is not null && context.Extensions.OfType<MessageMetadataKeys.UsageSummary>().Any(summary => summary.ResponseId == observation.ResponseId)) continue;
            context.AddUsage(observation.Descriptor, observation.ResponseId, observation.InputTokens, observation.OutputTokens);
        }
        var currentDocuments = messages.Select(message => SessionRowCodec.Encode(message)).ToList();
        var currentKeys = currentDocuments.Select(row => row.MessageId).ToHashSet();
        var changedEpochs = currentDocuments.Select(row => row.EpochKey).ToHashSet();
        meta.Modules = SessionRowCodec.Encode(modules);
        // The stored history revision follows the context's message revision after the
        // replacement.
        meta.HistoryRevision = context.Messages.Revision;
        // Message rows absent from the new list are deleted immediately, then each current
        // document is updated in place or inserted.
        await data.Messages.Where(row => row.OwnerId == owner.Id && !currentKeys.Contains(row.MessageId)).ExecuteDeleteAsync(cancellationToken);
        foreach (var document in currentDocuments)
        {
            MessageRow? existing = await data.Messages.FindAsync([owner.Id, document.MessageId], cancellationToken);
            if (existing is null) data.Messages.Add(document); else data.Entry(existing).CurrentValues.SetValues(document);
        }
        // All stored metadata is truncated, and the counter is reset to zero
        // before all extensions are re-appended.
        await data.MessageMetadata.Where(row => row.OwnerId == owner.Id).ExecuteDeleteAsync(cancellationToken);
        // The context's extensions, including usage added above, are appended from a zero count;
        // AdvanceSkillTurnsAsync appends its own summaries after them.
        meta.DurableMetadataCount = 0; await AppendMetadataAsync(data, meta, context.Extensions, cancellationToken);
        await AdvanceSkillTurnsAsync(data, meta, observations, cancellationToken);
        IInputQueueOwner input = await GetOrCreateInputQueueAsync(data, owner, cancellationToken);
        // Each claim's queue row must exist. A set cancellation gate cancels the claim and marks
        // the row Cancelled; otherwise the claim is completed.
        foreach (IClaimedPromptQueueOwner claim in claims) { PromptQueueRow queued = await data.PromptQueue.SingleAsync(body => body.OwnerId == owner.Id && body.PromptId == claim.PromptId, cancellationToken); var gate = await data.PromptCancellationGates.SingleOrDefaultAsync(prompt => prompt.PromptId == claim.PromptId && prompt.OwnerId == owner.Id, cancellationToken); if (gate?.Cancelled == true) { claim.Cancel(); queued.State = PromptState.Cancelled; } else claim.Complete(); }
        // The queue is synced after the claim transitions so it sees their final states.
        await SyncQueueAsync(data, owner, input, cancellationToken);
        // Body rows whose message no longer exists in the context are deleted.
        await data.MessageBodies.Where(row => row.OwnerId == owner.Id && !context.Messages.Contains(row.MessageId)).ExecuteDeleteAsync(cancellationToken);
        if (context.Messages.HasAttachments)
        {
            Dictionary<Guid, InputAttachmentRow> firstOwners = new();
            // Only attachment rows added in this save are considered, and the first row seen for
            // each AttachmentId receives the retention decision.
            foreach (InputAttachmentRow attachment in data.InputAttachments.Local.Where(row => data.Entry(row).State == EntityState.Added)) firstOwners.TryAdd(attachment.AttachmentId, attachment);
            foreach (KeyValuePair<Guid, InputAttachmentRow> owner_ in firstOwners)
                if (context.Messages.TryGetAttachment(owner_.Key, out MessageContent.AttachmentContent? content))
                    Retain(owner_.Value, content, omission);
        }
        // Every step advances the cache epoch and resets the extension counter, along with the
        // session and module revisions.
        session.ProviderCacheEpoch++; session.ProviderExtensionCounter = 0; session.Revision++; session.ModuleRevision++;
        // Checkpoints are marked invalid under the same rule as the compacted save: this owner, a
        // different epoch than before, and an epoch key among the current documents.
        foreach (ProviderCacheCheckpointRow stale in data.ProviderCacheCheckpoints.Local.Where(checkpoint => checkpoint.OwnerId == owner.Id && checkpoint.Epoch != epochBefore && changedEpochs.Contains(checkpoint.Epoch))) stale.Invalid = true;
        try
        {
            await data.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Both conflict kinds report the revision and epoch values as incremented in memory
            // above.
            throw new SessionStoreConcurrencyException("The session changed while an agent step was saved.", session.Revision, session.ProviderCacheEpoch);
        }
        catch (DbException exception) when (IsConflict(exception))
        {
            throw new SessionStoreConcurrencyException("The session changed while an agent step was saved.", session.Revision, session.ProviderCacheEpoch);
        }
        // The step is durable at this point; sizing the now-final row is best effort and never fails it.
        await ObserveNameSizeAsync(data, owner, cancellationToken);
    }
}
