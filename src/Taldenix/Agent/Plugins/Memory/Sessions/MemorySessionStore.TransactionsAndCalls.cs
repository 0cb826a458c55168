using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

// Another version's bodies of MemorySessionStore members, replaced in MemorySessionStore.ServiceConnection.cs; kept out of the build.
public sealed partial class MemorySessionStore
{

    private async Task ReleaseConnectionAsync(Guid? connection)
    {
        var client = this.client;
        if (client is not null && connection is { } value)
            await client.CloseSubscriptionAsync(value).ConfigureAwait(false);
    }

    /// <summary>
    /// Rollback uses no token so it still runs when the caller's token was the cause of the
    /// failure.
    /// </summary>
    private async Task RollbackAsync(Guid txId, Guid? connection)
    {
        try { await this.SendAsync<TransactionArguments, NoResult>(
                    "sessions.tx.rollback", new(txId), null, CancellationToken.None)
                .ConfigureAwait(false); }
        catch (Exception error) when (
            error is IOException or OperationCanceledException)
        {
            // Release must not leave an abandoned reader blocking recovery.
            await this.ReleaseConnectionAsync(connection).ConfigureAwait(false);
        }
        catch (InvalidOperationException) { }
    }

    private async Task<T> TransactAsync<T>(
        Func<SessionTransaction, CancellationToken, Task<T>> body, CancellationToken token)
    {
        using var _ = await this.EnterAsync(token).ConfigureAwait(false);
        this.inOperation.Value = true;
        await this.RequireAccountAsync(token).ConfigureAwait(false);
        var cursor = await this.SendAsync<NoArguments, SessionCursorScope>(
            "sessions.tx.begin", new NoArguments(), null, token).ConfigureAwait(false);
        var tx = new SessionTransaction(
            this.SendAsync<TransactionMutationArguments, NoResult>);
        // Disposing the rollback guard before Completed is called rolls the transaction back, so
        // an exception in the body or in commit never leaves it open.
        await using var rollback = new Rollback(this, cursor.TransactionId, cursor.ConnectionId);
        var result = await body(tx, token).ConfigureAwait(false);
        await this.SendAsync<NoArguments, NoResult>(
                "sessions.tx.commit", new NoArguments(), cursor.TransactionId, token)
            .ConfigureAwait(false);
        // Marking completion after commit returns means a failed commit is still rolled back.
        rollback.Completed();
        return result;
    }

    internal Task<TResult> SendAsync<TArgs, TResult>(
        string operation, TArgs arguments, Guid? txId, CancellationToken token) =>
        (this.invoke ?? throw new InvalidOperationException(
            "The session store is not initialized."))(
            operation, arguments, txId, token);

    private async Task<TResult> CallAsync<TArgs, TResult>(
        string operation, TArgs arguments, CancellationToken token)
    {
        using var _ = await this.EnterAsync(token).ConfigureAwait(false);
        this.inOperation.Value = true;
        await this.RequireAccountAsync(token).ConfigureAwait(false);
        // A read-only request that is cancelled without the caller's token being cancelled is
        // retried once on a released connection; writes are never retried, since resending could
        // apply them twice.
        for (int attempt = 1; ; attempt++)
        {
            try { return await this.SendAsync<TArgs, TResult>(
                    operation, arguments, null, token).ConfigureAwait(false); }
            catch (OperationCanceledException) when
                (attempt < 2 && !token.IsCancellationRequested &&
                 SearchClient.ClassOf(operation) == ServiceRequestClass.ReadOnly)
            {
                // Closing the subscription drops the reader that may still be holding the
                // abandoned request.
                await this.ReleaseConnectionAsync(this.client?.ConnectionId)
                    .ConfigureAwait(false);
            }
        }
    }

    private async Task RequireAccountAsync(CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);
        // Every call checks that the scoped account is still the signed-in account, so a store
        // never serves data for a different sign-in.
        if (this.invoke is null || this.account is null)
            throw new InvalidOperationException("The session store is not initialized.");
        var scope = this.account;
        var current = await this.currentAccount(token).ConfigureAwait(false);
        scope.RequireCurrent(current);
    }

    /// <remarks>Prepares the configured account Search connection.</remarks>
    /// <param name="cancellationToken">Observed while waiting for initialization and while the Search connection opens.</param>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await this.initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The disposed flag is read under the initialization semaphore, which DisposeAsync
            // also holds, so the two cannot interleave.
            ObjectDisposedException.ThrowIf(this.disposed, this);
            if (this.client is not null) return;
            // Only the public constructor supplies connect and stopService; a store built from an
            // invoker cannot create or stop the service.
            if (this.connect is null || this.stopService is null)
                throw new InvalidOperationException(
                    "This Memory store does not create the host Search service.");
            var created = await this.connect(cancellationToken).ConfigureAwait(false);
            // DisposeAsync may run while the connection opens; the new client is then disposed
            // instead of stored, and the call throws.
            if (this.disposed)
            {
                await created.DisposeAsync().ConfigureAwait(false);
                ObjectDisposedException.ThrowIf(this.disposed, this);
            }
            this.client = created;
            this.invoke = (operation, arguments, connection, token) =>
                this.client.InvokeAsync(
                    operation, arguments, connection, null, token);
            // Each successful initialization draws fresh random store and application source ids,
            // so the export location changes after every reopen.
            byte[] id = new byte[16];
            byte[] application = new byte[16];
            RandomNumberGenerator.Fill(id);
            RandomNumberGenerator.Fill(application);
            this.storeId = new Guid(id);
            this.applicationSourceId = new Guid(application);
        }
        finally { this.initialization.Release(); }
    }
}
