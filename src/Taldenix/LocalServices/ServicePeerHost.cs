/*
 * Accepts local service peers in a background loop and runs each one through the control host.
 * Each serving task is kept in a shared set under a lock until an observer task removes it, which
 * also traces its failure. Callers stop accepting with StopAcceptingAsync and then wait for the
 * remaining peers with JoinPeersAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

public sealed class ServicePeerHost : IDisposable {
    private readonly IServiceOwner owner;
    private readonly ServiceControlHost control;
    private readonly Func<Guid, Task>? released;
    private readonly Task accept;
    private readonly object gate = new();
    private readonly HashSet<Task> peers = [];
    private readonly CancellationTokenSource accepting = new();

    public ServicePeerHost(IServiceOwner owner, ServiceControlHost control, Func<Guid, Task>? released = null) {
        this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
        this.control = control ?? throw new ArgumentNullException(nameof(control));
        this.released = released;
        // The accept loop starts as soon as the host is constructed.
        accept = AcceptAsync();
    }

    public async Task StopAcceptingAsync() {
        await accepting.CancelAsync().ConfigureAwait(false);
        await accept.ConfigureAwait(false);
    }

    public Task JoinPeersAsync() {
        Task[] running;
        lock (gate) {
            // The set is copied under the lock; a peer accepted after the copy is not awaited, so
            // stop accepting first.
            running = [.. peers];
        }
        return Task.WhenAll(running);
    }
    public void Dispose() => accepting.Dispose();

    private async Task AcceptAsync() {
        while (!accepting.IsCancellationRequested) {
            try {
                // A failed authentication or protocol error on one accept is swallowed and the
                // loop keeps accepting. Cancellation ends the loop only when it came from this
                // host's own token.
                ServicePeer peer = await owner.AcceptAsync(accepting.Token).ConfigureAwait(false);
                Task serving = ServeAsync(peer);
                lock (gate) {
                    peers.Add(serving);
                }
                // The task is added to the set before its observer starts, so the removal always
                // follows the add.
                _ = ObserveAsync(serving);
            } catch (OperationCanceledException) when (accepting.IsCancellationRequested) {
                break;
            } catch (AuthenticationException) {
            } catch (ServiceProtocolException) {
            }
        }
    }

    private async Task ServeAsync(ServicePeer peer) {
        try {
            // The peer gets no cancellation token, so stopping acceptance does not end peers
            // already being served.
            await control.RunPeerAsync(peer, default).ConfigureAwait(false);
        } finally {
            if (released is not null) {
                // The release callback runs even when serving failed; its own failure surfaces in
                // ObserveAsync.
                await released(peer.Welcome.ConnectionId).ConfigureAwait(false);
            }
        }
    }

    private async Task ObserveAsync(Task serving) {
        try {
            await serving.ConfigureAwait(false);
        } catch (Exception exception) {
            Trace.TraceError("A local service subscriber's cleanup failed. {0}", exception);
        } finally {
            lock (gate) {
                peers.Remove(serving);
            }
        }
    }
}
