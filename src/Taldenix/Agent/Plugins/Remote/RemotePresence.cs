/*
 * StartAsync subscribes to account changes and starts RunAsync on the thread pool. ChangedAsync
 * and the loop meet at a semaphore of capacity one, so a burst of changes collapses into one
 * wake-up. Each pass of the loop reads the account status and lets ConnectOnceAsync hold one
 * RemotePeer until it closes. It then either pauses for RetryDelay or waits only for a change. The
 * peer field is shared so that a change callback can drop the live connection, and DisposeAsync
 * cancels the loop, ends the subscription and waits for the loop to return.
 */
using Microsoft.Extensions.Logging;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.Encryption.Relay;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Keeps this Harness on the relay while the account is signed in: it opens a RelayClient with the
/// account's broker session, wraps it in a RemotePeer and attaches that to the link. When the
/// connection ends it detaches the peer and, unless the relay refused the account or another
/// connection replaced this one, connects again after a pause. Account changes connect or
/// disconnect at once.
/// </summary>
internal sealed class RemotePresence(
    ITaldenixAccount? account, RemoteCredential credential, IRelayCipher cipher, RemoteLink link,
    RemoteHello hello, Uri? relay, TimeProvider clock, ILogger logger) : IAsyncDisposable
{
    internal const string Kind = "harness";
    internal static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    readonly CancellationTokenSource stopping = new();
    readonly SemaphoreSlim changed = new(0, 1);
    IAsyncDisposable? subscription;
    Task running = Task.CompletedTask;
    RemotePeer? peer;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (account is null) return;
        subscription = await account.SubscribeAsync(ChangedAsync, cancellationToken).ConfigureAwait(false);
        // CancellationToken.None lets the loop start regardless of the caller's token; it stops
        // only through the stopping source.
        running = Task.Run(() => RunAsync(stopping.Token), CancellationToken.None);
    }

    async ValueTask ChangedAsync(CancellationToken cancellationToken)
    {
        // Signing out drops the peer at once; the loop then reads the account again.
        var status = await account!.ReadStatusAsync(cancellationToken).ConfigureAwait(false);
        if (status.State != TaldenixAccountState.Approved && Volatile.Read(ref peer) is { } current)
            await current.DisposeAsync().ConfigureAwait(false);
        // A second change that arrives before the loop takes the first finds the count already at
        // one; the throw is swallowed, since one pending wake-up is enough.
        try { changed.Release(); } catch (SemaphoreFullException) { }
    }

    async Task PauseAsync(CancellationToken cancellationToken)
    {
        // The wait gets its own linked source so that, when the delay wins, cancelling it keeps
        // the pending wait from consuming a later change signal. Awaiting it afterwards absorbs
        // that cancellation, and the final check turns a stop during the delay into
        // OperationCanceledException.
        using var wake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var woken = changed.WaitAsync(wake.Token);
        await Task.WhenAny(woken, Task.Delay(RetryDelay, clock, cancellationToken)).ConfigureAwait(false);
        wake.Cancel();
        try { await woken.ConfigureAwait(false); } catch (OperationCanceledException) { }
        cancellationToken.ThrowIfCancellationRequested();
    }

    async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Starting at true means a pass that throws is logged and retried after the pause
            // rather than left waiting for an account change.
            var retry = true;
            try
            {
                var status = await account!.ReadStatusAsync(cancellationToken).ConfigureAwait(false);
                if (status.State == TaldenixAccountState.Approved)
                    retry = await ConnectOnceAsync(cancellationToken).ConfigureAwait(false);
                else
                    retry = false;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                RemoteLog.Warning(logger, "Remote could not reach the relay", error);
            }
            try
            {
                // A refused or replaced connection waits for an account change; others also retry.
                if (retry) await PauseAsync(cancellationToken).ConfigureAwait(false);
                else await changed.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Returns whether to connect again after the pause.</summary>
    async Task<bool> ConnectOnceAsync(CancellationToken cancellationToken)
    {
        var session = await account!.GetBrokerSessionAsync(cancellationToken).ConfigureAwait(false);
        var (clientId, keys) = await credential.ReadAsync(cancellationToken).ConfigureAwait(false);
        var client = new RelayClient(relay ?? session.BrokerUrl);
        var connected = new RemotePeer(client, cipher, keys);
        link.Attach(connected);
        // The peer is attached and published before ConnectAsync, so a sign-out during the
        // handshake already finds it to dispose; the finally undoes both, however the connection
        // ends.
        Volatile.Write(ref peer, connected);
        try
        {
            await connected.ConnectAsync(session.Token, new RelayHello(clientId, Kind, hello.Name, hello.Version,
                hello.OperatingSystem, Convert.ToBase64String(keys.PublicKey.Span))
            {
                Headless = hello.Headless,
                Contract = hello.Contract,
                ContractFrom = hello.ContractFrom,
            }, cancellationToken).ConfigureAwait(false);
            RemoteLog.Information(logger, "Remote is on the relay");
            await link.ConnectedAsync().ConfigureAwait(false);
            var code = await connected.Closed.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Forgetting a refused session uses CancellationToken.None so that it still runs while
            // stopping.
            if (code == RelayCloseCodes.AccountRefused)
                await account.ForgetBrokerSessionAsync(session.Token, CancellationToken.None).ConfigureAwait(false);
            // For example, AccountRefused or Replaced gives false and the loop then waits for an
            // account change; any other close code gives true and reconnects after the pause.
            return code is not (RelayCloseCodes.AccountRefused or RelayCloseCodes.Replaced);
        }
        finally
        {
            // Clears the field only if it still holds this peer.
            Interlocked.CompareExchange(ref peer, null, connected);
            link.Detach(connected);
            await connected.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose returns here because the source is already cancelled.
        if (stopping.IsCancellationRequested) return;
        stopping.Cancel();
        if (Interlocked.Exchange(ref subscription, null) is { } ended) await ended.DisposeAsync().ConfigureAwait(false);
        try { await running.ConfigureAwait(false); } catch (OperationCanceledException) { }
        stopping.Dispose();
    }
}
