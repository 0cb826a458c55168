/*
 * Opens EF Core contexts on an Npgsql connection as StoreTransaction wrappers, using read-only
 * repeatable-read transactions for reads and read-committed transactions for writes. WriteAsync
 * runs a caller action inside one write transaction, commits it or rolls it back, and turns
 * storage and Postgres failures into StorageReply errors. After a commit that flagged a search
 * change, it raises the Changed callback. MutateAsync and ResolveAsync build idempotent mutations
 * on the mutation_outcomes table, where state 1 marks a claimed or fenced id and state 0 marks a
 * committed id with its serialized result.
 */
namespace Taldenix.Search.Service.Storage;

using System.Text.Json;
using Taldenix.Search.Contracts;
using Microsoft.EntityFrameworkCore;

// Provider database lifetime and transaction boundary.
internal sealed class StoreDatabase
{
    /// <summary>
    /// Each OpenAsync call creates its own context, and the returned StoreTransaction takes
    /// ownership of it on success.
    /// </summary>
    private readonly IDbContextFactory<MemoryDbContext> _contexts;
    private const long Committed = 0L;
    private const long NotCommitted = 1L;

    public StoreDatabase(IDbContextFactory<MemoryDbContext> contexts)
    {
        _contexts = contexts;
    }

    /// <summary>
    /// Callback run by PublishChangedAsync; when it is null, publishing does nothing.
    /// </summary>
    internal Func<ValueTask>? Changed { get; set; }

    internal async Task<StoreTransaction> ReadAsync(CancellationToken token)
    {
        return await OpenAsync(false, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads use RepeatableRead so every query in one read sees the same snapshot. The cast
    /// requires the Npgsql provider and throws InvalidCastException otherwise, which the catch
    /// below also handles.
    /// </summary>
    private async Task<StoreTransaction> OpenAsync(bool write, CancellationToken token)
    {
        var context = await _contexts.CreateDbContextAsync(token).ConfigureAwait(false);
        try
        {
            await context.Database.OpenConnectionAsync(token).ConfigureAwait(false);
            var connection = (Npgsql.NpgsqlConnection)context.Database.GetDbConnection();
            var transaction = await connection.BeginTransactionAsync(
                write
                    ? System.Data.IsolationLevel.ReadCommitted
                    : System.Data.IsolationLevel.RepeatableRead,
                token).ConfigureAwait(false);
            var opened = new StoreTransaction(context, connection, transaction, token);
            if (!write)
            {
                await opened.ControlAsync("SET TRANSACTION READ ONLY").ConfigureAwait(false);
            }
            return opened;
        }
        catch
        {
            // The context is disposed here only on failure, because on success the
            // StoreTransaction disposes it.
            await context.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    internal async Task<StorageReply<T>> WriteAsync<T>(
        Func<StoreTransaction, Task<T>> action,
        CancellationToken token,
        [System.Runtime.CompilerServices.CallerMemberName] string writing = "")
    {
        bool shouldNotify = false;
        try
        {
            try
            {
                var transaction = await OpenAsync(true, token).ConfigureAwait(false);
                try
                {
                    try
                    {
                        var value = await action(transaction).ConfigureAwait(false);
                        // Cancellation is checked after the action but before commit. The commit
                        // itself gets CancellationToken.None, so a commit that has started is not
                        // abandoned partway.
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            // A foreign-key violation (23503) raised at commit becomes an Invalid
                            // error. Any other commit failure is wrapped as IOException because
                            // the commit may or may not have taken effect. WriteAsync does not
                            // catch that IOException, so it reaches the caller.
                            await transaction.Transaction.CommitAsync(CancellationToken.None).ConfigureAwait(false);
                        }
                        catch (Npgsql.PostgresException reference) when (reference.SqlState == "23503")
                        {
                            throw Errors.Fail(StorageErrorKind.Invalid, "record reference");
                        }
                        catch (Exception commitFailure)
                        {
                            throw new System.IO.IOException("The operation's outcome could not be confirmed.", commitFailure);
                        }
                        // Set only after a successful commit, so the finally block publishes only
                        // for committed changes, after the transaction has been disposed.
                        shouldNotify = transaction.SearchChanged;
                        return new StorageReply<T>(value, null);
                    }
                    catch (Exception)
                    {
                        try
                        {
                            // Runs for every failure, including a failed commit. Npgsql and
                            // InvalidOperationException rollback errors are swallowed so the
                            // original exception is the one rethrown.
                            await transaction.Transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                        }
                        catch (Exception rollbackFailure) when (rollbackFailure is Npgsql.NpgsqlException or InvalidOperationException)
                        {
                        }
                        throw;
                    }
                }
                finally
                {
                    await transaction.DisposeAsync();
                }
            }
            catch (StorageFailure failed)
            {
                // The reply carries the failure's Error and a default value.
                return new StorageReply<T>(default!, failed.Error);
            }
            catch (Npgsql.PostgresException review) when (Errors.IsConstraint(review))
            {
                return new StorageReply<T>(default!, Errors.Fail(StorageErrorKind.Invalid, "constraint").Error);
            }
            catch (Npgsql.NpgsqlException exception)
            {
                // Npgsql errors that are not constraint violations are reported as Unavailable.
                return new StorageReply<T>(default!, Errors.Unavailable(exception));
            }
        }
        finally
        {
            if (shouldNotify)
            {
                await PublishChangedAsync().ConfigureAwait(false);
            }
        }
    }

    internal async ValueTask PublishChangedAsync()
    {
        // Copied to a local so that a concurrent reset between the null check and the call cannot
        // invoke null.
        var changed = Changed;
        if (changed is not null)
        {
            await changed().ConfigureAwait(false);
        }
    }

    internal Task<StorageReply<T>> MutateAsync<T>(
        Guid mutationId,
        ReadOnlyMemory<byte> body,
        Func<StoreTransaction, Task<T>> action,
        CancellationToken token)
    {
        return WriteAsync(async db =>
        {
            Errors.Require(mutationId != Guid.Empty, nameof(mutationId));
            // A lowercase hex SHA-256 of the body, so reusing an id with a different body gives
            // Conflict instead of replaying the stored result.
            var digest = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(body.Span));
            // Claims the id with state 1 in the same transaction as the action. If 0 rows are
            // inserted, a row already exists.
            if (await db.ExecuteAsync(
                "INSERT INTO mutation_outcomes(MutationId,RequestSha256,State) VALUES(@p0,@p1,@p2) ON CONFLICT (MutationId) DO NOTHING",
                mutationId,
                digest,
                1L).ConfigureAwait(false) == 0)
            {
                var previous = await db.OneAsync(
                    "SELECT State AS \"State\", RequestSha256 AS \"RequestSha256\", Result AS \"Result\" FROM mutation_outcomes WHERE MutationId=@p0",
                    mutationId).ConfigureAwait(false);
                // A committed row still in state 1 was fenced by ResolveAsync, since MutateAsync
                // sets state 0 before its own commit, so the outcome is reported as Unconfirmed.
                if (previous.Number("State") == 1)
                {
                    throw Errors.Fail(StorageErrorKind.Unconfirmed, null);
                }
                if (previous.Text("RequestSha256") != digest)
                {
                    throw Errors.Fail(StorageErrorKind.Conflict, null);
                }
                return JsonSerializer.Deserialize<T>(previous.Text("Result"), SearchJson.Options)!;
            }
            // If the action throws, the whole transaction rolls back, including the claim, so the
            // id can be retried.
            var value = await action(db).ConfigureAwait(false);
            await db.ExecuteAsync(
                "UPDATE mutation_outcomes SET State=@p1, Result=@p2 WHERE MutationId=@p0",
                mutationId,
                0L,
                JsonSerializer.Serialize(value, SearchJson.Options)).ConfigureAwait(false);
            return value;
        }, token);
    }

    internal Task<StorageReply<MutationOutcome>> ResolveAsync(Guid mutationId, CancellationToken token)
    {
        return WriteAsync(async db =>
        {
            Errors.Require(mutationId != Guid.Empty, nameof(mutationId));
            // If the insert succeeds, no mutation ever committed under this id, and the state 1
            // row blocks any later MutateAsync with it.
            if (await db.ExecuteAsync(
                "INSERT INTO mutation_outcomes(MutationId,State) VALUES(@p0,@p1) ON CONFLICT (MutationId) DO NOTHING",
                mutationId,
                1L).ConfigureAwait(false) == 1)
            {
                return new MutationOutcome(mutationId, MutationState.NotCommitted, null);
            }
            var current = await db.OneAsync(
                "SELECT State AS \"State\", Result AS \"Result\" FROM mutation_outcomes WHERE MutationId=@p0",
                mutationId).ConfigureAwait(false);
            // State 0 means committed; the stored result is parsed as a JsonElement with default
            // serializer options.
            return current.Number("State") == 0
                ? new MutationOutcome(
                    mutationId,
                    MutationState.Committed,
                    JsonSerializer.Deserialize<JsonElement>(current.Text("Result"), (JsonSerializerOptions?)null))
                : new MutationOutcome(mutationId, MutationState.NotCommitted, null);
        }, token);
    }
}
