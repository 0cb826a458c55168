/*
 * Counts Git mutations that are in flight, and lets a caller block new ones and wait for the
 * current ones to finish. Enter raises the count and returns a lease whose disposal calls Release.
 * FenceAsync blocks new entries and waits on a completion source that Release completes when the
 * count reaches zero. Unfence lets entries in again, and one lock guards all of this state.
 */
namespace Taldenix.Agent.Host.Core.Git;

internal sealed class GitMutationFence
{
    private readonly object gate = new();
    private int mutations;
    private bool fenced;
    private TaskCompletionSource? drained;

    internal IDisposable Enter()
    {
        lock (gate)
        {
            if (fenced) throw new Plugins.CoreServiceUnavailableException("core.git");
            mutations++;
        }
        return new Lease(this);
    }

    internal async Task FenceAsync(CancellationToken cancellationToken)
    {
        Task wait;
        lock (gate)
        {
            fenced = true;
            // With two open leases, a source is created or reused here, and the second lease's
            // release completes it; with no leases, the wait is already done.
            drained = mutations == 0
                ? null
                : drained ?? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            wait = drained?.Task ?? Task.CompletedTask;
        }
        // Cancelling abandons only the wait: fenced stays true until Unfence is called.
        await wait.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    internal void Unfence() { lock (gate) fenced = false; }

    private void Release()
    {
        TaskCompletionSource? complete = null;
        lock (gate)
        {
            mutations--;
            if (mutations == 0 && drained is not null)
            {
                complete = drained;
                drained = null;
            }
        }
        // The source is completed outside the lock, and its continuations run asynchronously, so a
        // fence waiter never resumes on the releasing thread while it holds the lock.
        complete?.TrySetResult();
    }

    private sealed class Lease : IDisposable
    {
        private readonly GitMutationFence owner;
        private int released;
        public Lease(GitMutationFence owner) => this.owner = owner;
        public void Dispose()
        {
            // The exchange makes a second Dispose a no-op, so one lease never decrements the count
            // twice.
            if (Interlocked.Exchange(ref released, 1) == 0) owner.Release();
        }
    }
}
