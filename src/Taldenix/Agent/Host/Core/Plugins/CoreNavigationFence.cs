/*
 * Keeps session selection and replacement of the conversation views from overlapping.
 * BeginSelection admits and counts a selection only while no hold exists. EnterAsync takes a hold
 * at once, which makes later BeginSelection calls throw, then waits until the running selections
 * reach zero. Both counters and the shared drain completion sit under one lock. Subscribers are
 * notified when a hold is taken and again when it is released.
 */
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Workbench-owned boundary between selection adoption and replacement.</summary>
/// <remarks>Selection and renderer replacement are mutually exclusive. The gate and
/// drain share one short lock; ordinary selections never reject one another, and
/// the replacement weight waits behind currently adopted work.</remarks>
public sealed class CoreNavigationFence : IChangeNotifier
{
    private readonly object gate = new();
    private readonly ChangeSignal changes = new("CoreNavigationFence", null);
    private int holders;
    private int selecting;
    /// <summary>
    /// Created by the first hold that finds running selections. Every hold entering before the
    /// count reaches zero awaits the same task, and the field is then cleared for the next round.
    /// </summary>
    private TaskCompletionSource? drained;
    public bool IsFenced {
        get {
            lock (gate) return holders != 0;
        }
    }

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => changes.SubscribeAsync(callback, cancellationToken);
    public IDisposable BeginSelection()
    {
        lock (gate) {
            if (holders != 0) throw new SessionSelectionPausedException();
            ++selecting;
            return new Selection(this);
        }
    }

    internal async Task<IDisposable> EnterAsync(CancellationToken cancellationToken)
    {
        Task wait;
        lock (gate) {
            ++holders;
            wait = selecting == 0
                ? Task.CompletedTask
                : (drained ??= new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
        }
        var hold = new Hold(this);
        // Publish immediately, before the running selections have drained.
        changes.Send();
        // If the wait is cancelled or fails, the hold is released so that selections can start
        // again, and the exception is rethrown.
        try { await wait.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch {
            hold.Dispose();
            throw;
        }
        return hold;
    }

    private void EndSelection()
    {
        TaskCompletionSource? completion = null;
        lock (gate) if (--selecting == 0) { completion = drained; drained = null; }
        // Completed outside the lock. Continuations run asynchronously, so waiting holders do not
        // resume inside the disposing selection's call.
        completion?.TrySetResult();
    }
    private void Release()
    {
        lock (gate) --holders;
        changes.Send();
    }

    private sealed class Selection(CoreNavigationFence owner) : IDisposable
    {
        int ended;
        /// <summary>
        /// The exchange lets only the first Dispose end the selection, so repeated disposal cannot
        /// push the count below zero.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref ended, 1) == 0) owner.EndSelection(); }
    }

    private sealed class Hold(CoreNavigationFence owner) : IDisposable
    {
        int released;
        public void Dispose() { if (Interlocked.Exchange(ref released, 1) == 0) owner.Release(); }
    }
}

public sealed class SessionSelectionPausedException()
    : InvalidOperationException("Session selection is paused while the conversation views are being replaced.");
