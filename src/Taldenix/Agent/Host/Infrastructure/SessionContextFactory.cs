using Taldenix.Agent.Host.Core.Session;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Creates the session database's contexts over a location that data operations may close and
/// reopen. While the database is closed, creating a context waits rather than touching disk,
/// and the host's own connections count as borrowings: closing waits until every one of them
/// has ended, so a copied database is always whole.
/// </summary>
internal sealed class SessionContextFactory : IDbContextFactory<AgentDbContext> {
    public SessionContextFactory(SessionStoreOptions options, SessionStoreOwnership ownership) {
        this.options = options;
        this.ownership = ownership;
        // Completed in the sense that matters only once a close arms it; a close always replaces
        // it before waiting.
        drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public AgentDbContext CreateDbContext() {
        // Loops because a close can start again between the reopen signal and retaking the lock.
        while (true) {
            Task? wait;
            lock (gate) {
                if (reopened is null)
                    return CreateUnderLock();
                wait = reopened.Task;
            }
            // Blocks the calling thread until the database reopens; the completion runs
            // continuations asynchronously, so the reopening thread is not held up by this wait.
            wait.GetAwaiter().GetResult();
        }
    }

    public async Task<AgentDbContext> CreateDbContextAsync(CancellationToken cancellationToken = default) {
        while (true) {
            Task wait;
            lock (gate) {
                if (reopened is null)
                    return CreateUnderLock();
                wait = reopened.Task;
            }
            // Only the wait is cancelled; the database stays closed for other callers.
            await wait.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Waits for every context to end and refuses new ones until the database reopens. The wait
    /// may be abandoned; the next close then waits for the borrowings that remain.
    /// </summary>
    internal async Task CloseAsync(CancellationToken cancellationToken) {
        Task drain;
        lock (gate) {
            // A second close while already closed keeps the same reopen signal, so waiters from
            // the first close are released by one open.
            reopened ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // A fresh drain signal per close, so an abandoned earlier wait cannot complete a later
            // close early.
            drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // With no contexts alive nothing would ever call Ended, so the drain completes here.
            if (live == 0)
                drained.TrySetResult();
            drain = drained.Task;
        }
        await drain.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Allows new contexts over the database's current location, which restoration may have
    /// changed while the database was closed.
    /// </summary>
    internal void Open() {
        TaskCompletionSource? waiting;
        lock (gate) {
            // Cleared so the next context is built over the location restoration may have switched
            // to.
            contextOptions = null;
            waiting = reopened;
            reopened = null;
        }
        // Signalled outside the lock; waiters loop back and retake it.
        waiting?.TrySetResult();
    }

    private AgentDbContext CreateUnderLock() {
        contextOptions ??= SqliteSessionStoreRegistration.ContextOptions(options, ownership);
        // Counted under the gate together with the reopen check, so a close either sees this
        // context or prevents it.
        live++;
        return new AgentDbContext(contextOptions) { Ended = Ended };
    }

    private void Ended() {
        lock (gate) {
            // A context ending while the database is open only lowers the count; the drain is
            // signalled only when a close is waiting.
            if (--live == 0 && reopened is not null)
                drained.TrySetResult();
        }
    }

    private readonly Lock gate = new();
    private SessionStoreOptions options;
    private SessionStoreOwnership ownership;
    private DbContextOptions<AgentDbContext>? contextOptions;
    private int live;
    private TaskCompletionSource? reopened;
    private TaskCompletionSource drained;
}
