using System;
using System.Threading.Tasks;

namespace Taldenix.Agent.Remote;

/// <summary>
/// One single-runner debounce for remote metadata reads.
/// Two reads racing one connection would interleave their request/response
/// exchanges on it — so requests while one runs coalesce into exactly one
/// re-read afterwards. A failing read releases the runner and its fault
/// propagates to the caller of the returned task.
/// </summary>
public sealed class RemoteRefreshLoop {
    private readonly Func<Task> read;
    private readonly object gate = new();
    private bool running;
    private bool dirty;

    public RemoteRefreshLoop(Func<Task> read) {
        this.read = read;
    }

    /// <summary>Start a read now, or schedule one re-read after the running one.</summary>
    public Task RequestAsync() {
        lock (gate) {
            // A request during a run is folded into the single dirty flag; its completed task does
            // not wait for that re-read.
            if (running) {
                dirty = true;
                return Task.CompletedTask;
            }
            running = true;
            dirty = false;
        }
        return RunAsync(read);
    }

    /// <summary>
    /// Apply the transition carried by the update the caller is about to
    /// broadcast, or — if that apply cannot run right now (the connection is
    /// busy with another exchange) — fall back to a re-read, which reads the
    /// source of truth whenever it happens.
    /// </summary>
    public Task ApplyOrRefreshAsync(Func<Task> applyInline) {
        lock (gate) {
            if (running) {
                dirty = true;
                return Task.CompletedTask;
            }
            running = true;
            dirty = false;
        }
        return RunAsync(applyInline);
    }

    private async Task RunAsync(Func<Task> first) {
        try {
            await first().ConfigureAwait(true);
            // The dirty check and clearing of running happen under one lock, so a request arriving
            // after this returns false starts a fresh runner instead of being lost.
            while (Again()) {
                // Requests landing during the re-read set dirty again and
                // loop: idle-serialized re-reads, never a second concurrent
                // exchange.
                await read().ConfigureAwait(true);
            }
        } catch {
            // Only a fault clears running here; without it every later request would set dirty and
            // return, and no read would ever run again.
            lock (gate) {
                running = false;
            }
            throw;
        }
    }

    private bool Again() {
        lock (gate) {
            if (dirty) {
                dirty = false;
                return true;
            }
            running = false;
            return false;
        }
    }
}
