namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>
/// Grants the turn to held connections: a document-phase turn waits while any
/// query-phase turn contends. A connection's queries and its document in
/// flight are one turn between them. Waiters are cancellable, so an abort
/// withdraws from any queue; a turn that arrives as the last one leaves sees
/// an idle gate and enters at once.
/// </summary>
internal sealed class QueryFirstGate
{
    private readonly Lock turns = new();
    private readonly LinkedList<TaskCompletionSource> queries = [];
    private readonly LinkedList<TaskCompletionSource> documents = [];
    private bool running;

    public async Task EnterAsync(bool query, CancellationToken cancellationToken)
    {
        // A token already cancelled never takes the turn, even on an idle gate.
        cancellationToken.ThrowIfCancellationRequested();
        // Continuations run asynchronously so SetResult in Pass does not run the woken caller's
        // work inside Pass.
        TaskCompletionSource waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
        LinkedListNode<TaskCompletionSource> node;
        using (turns.EnterScope())
        {
            if (!running)
            {
                running = true;
                return;
            }

            var queue = query ? queries : documents;
            node = queue.AddLast(waiter);
        }

        try
        {
            await waiter.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            bool granted;
            using (turns.EnterScope())
            {
                // A node with no list was already removed and granted by Pass, so the cancelled
                // waiter owns the turn and must hand it on.
                granted = node.List is null;
                node.List?.Remove(node);
            }

            if (granted)
                Pass();
            throw;
        }
    }

    public void Pass()
    {
        TaskCompletionSource? granted;
        using (turns.EnterScope())
        {
            // Queries always drain before any document; documents wait while any query is queued.
            var ready = queries.Count > 0 ? queries : documents;
            granted = ready.First?.Value;
            // An empty queue set leaves the gate idle, so the next EnterAsync enters at once.
            if (granted is null)
                running = false;
            else
                ready.RemoveFirst();
        }

        // Completing outside the lock keeps the woken waiter from running while the lock is held.
        granted?.SetResult();
    }
}
