/*
 * Makes an execution context the session's selected context, with every read and write inside one
 * transaction that is committed at the end. The method loads the context row and its session and
 * checks both against the owner. If the selection already matches the expected revision and store
 * version, it returns that selection unchanged. Otherwise it checks the source checkpoint and the
 * store version, then clears active run ids and writes the new selection. If the chosen context
 * holds a closed goal, it appends a new context with an active copy of that goal and records a
 * replacement selection that points back to the chosen row.
 */
using System.Data.Common;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    public async Task<StoredContextSelection> SelectContextAsync(
        Guid contextId,
        ConversationOwner owner,
        long expectedSelectionRevision,
        long expectedStoreVersion,
        CancellationToken cancellationToken)
    {
        await using var data = await _factory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // SQLite uses BeginImmediateAsync; any other provider gets an ordinary transaction.
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = data.Database.IsSqlite()
            ? await BeginImmediateAsync(data, cancellationToken).ConfigureAwait(false)
            : await data.Database.BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);

        await EnsureOwnerAsync(data, owner, cancellationToken).ConfigureAwait(false);
        
        ExecutionContextRow? row = await data.ExecutionContexts.SingleOrDefaultAsync(
                candidate => candidate.Id == contextId,
                cancellationToken)
            .ConfigureAwait(false);
        // The session is looked up only when the context row exists, and SingleAsync throws if the
        // row's session is absent.
        SessionRow? session = row is null
            ? null
            : await data.Sessions.SingleAsync(
                    candidate => candidate.Id == row.SessionId,
                    cancellationToken)
                .ConfigureAwait(false);
        await EnsureMatchesAsync(data, session!, owner, cancellationToken)
            .ConfigureAwait(false);

        StoredExecutionContext reference = ReadContext(
            data,
            row!,
            readLatestClosedGoal: false);
        StoredContextSelection? current = SessionRowCodec.ReadContextSelection(session!);
        // If the pin or its closed goal is null, the lifted comparison with the expected revision
        // is false, so the code falls through to a full selection.
        if (current?.ContextId == contextId &&
            SessionRowCodec.ReadContextPin(row!)?.ClosedGoal?.SelectionRevision ==
            expectedSelectionRevision &&
            session!.Version == expectedStoreVersion)
        {
            // Nothing has changed at this point, so the commit only ends the transaction.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return current;
        }

        ContextCheckpointRow? check = await ReadJoinCheckpointAsync(
                data,
                session!.Id,
                row!.SessionId,
                row.SourceCheckpointId,
                cancellationToken)
            .ConfigureAwait(false);
        ContextCheckpointRow? source = check;
        EnsureCheckpointForSession(source, session!, row!);
        // A store version mismatch reaches this point only when the selection differs, so a caller
        // holding a stale version cannot overwrite it.
        if (session!.Version != expectedStoreVersion)
        {
            throw new InvalidOperationException(
                "The active context identity changed after plugin prepare.");
        }

        StoredContextSelection selection = SessionRowCodec.CreateContextSelection(row!);
        // Active run ids are cleared before the new selection is applied.
        session.ActiveInferenceRunId = null;
        session.ActiveRunId = null;
        SessionRowCodec.ApplyContextSelection(session, selection);
        ExecutionContextRow? replacement = null;
        if (reference.ClosedGoal != null)
        {
            // The copy becomes active again: revision 0, closure fields cleared, creation time
            // taken from the owner's clock.
            StoredExecutionGoal ordinary = reference.ClosedGoal with
            {
                State = ExecutionGoalState.Active,
                SelectionRevision = 0,
                ClosedAt = null,
                Status = null,
                Verification = null,
                NativeCheckpointId = null,
                CreatedAt = owner.Clock.GetUtcNow(),
                ModifiedAt = null
            };
            // A new id and empty plugin state; every other field is copied from the chosen
            // context.
            StoredExecutionContext ordinaryContext = reference with
            {
                Id = Guid.NewGuid(),
                ClosedGoal = null,
                CreatedAt = owner.Clock.GetUtcNow(),
                PluginState = []
            };
            await AppendExecutionContextAsync(
                    data,
                    session,
                    ordinaryContext,
                    SessionRowCodec.CreateWorkingWindow(ordinaryContext.Tools,
                        			ordinaryContext.Skills,
                        			ordinaryContext.Calculators),
                    ordinary,
                    reference.CaretakerContinuationState,
                    cancellationToken)
                .ConfigureAwait(false);
            // Saving first lets the query below find the appended row, because SingleAsync queries
            // the database, not unsaved tracked entities.
            await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            replacement = await data.ExecutionContexts.SingleAsync(
                    candidate => candidate.Id == ordinaryContext.Id,
                    cancellationToken)
                .ConfigureAwait(false);
            StoredContextSelection check2 = new(
                Kind.ReplacementAfterSelectedClosedGoal,
                replacement.Id,
                replacement.SourceCheckpointId,
                row.Id)
            {
                HandoffId = row.HandoffId
            };
            // This replaces the selection written by ApplyContextSelection, naming the new context
            // while keeping the original row id and its handoff id.
            session.LastContextSelection = SessionRowCodec.SerializeContextSelection(check2);
        }
        // Reads from the replacement when one was created, otherwise from the chosen row.
        StoredExecutionContext readContext = ReadContext(
            data,
            replacement ?? row!,
            readLatestClosedGoal: true);

        await RepairLegacySelectionAsync(
                data,
                session,
                readContext,
                cancellationToken)
            .ConfigureAwait(false);
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The result is read back from the session, so it reflects the replacement selection when
        // one was written.
        StoredContextSelection? stored = SessionRowCodec.ReadContextSelection(session);
        return stored!;
    }
}
