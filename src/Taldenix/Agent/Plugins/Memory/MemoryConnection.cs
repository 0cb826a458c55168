/*
 * Shares one search client among concurrent calls and lets it be taken away while the stored data
 * moves. CallAsync counts calls in flight under one lock; PauseAsync makes new calls wait on the
 * resumed signal, waits on drained until that count reaches zero, then clears the client and
 * returns it for closing. Use installs a client and releases waiting calls, so after a pause no
 * call proceeds until the next Use.
 */
using System.Text.Json;
using System.Runtime.CompilerServices;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Memory.Contracts;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace Taldenix.Agent.Plugins.Memory;

internal sealed class MemoryConnection : IIndexedSearch, IMemoryRecords
{
    private readonly Lock gate = new();
    private SearchClient? client;
    /// <summary>
    /// Counts calls that hold a client and have not finished; drained is completed only when this
    /// reaches zero while a pause is pending.
    /// </summary>
    private int calls;
    /// <summary>
    /// Non-null from PauseAsync until the next Use; while set, new calls wait on it instead of
    /// taking the client.
    /// </summary>
    private TaskCompletionSource? resumed;
    private TaskCompletionSource drained = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal SearchClient Current
    {
        get
        {
            using var _ = gate.EnterScope();
            return client ?? throw new InvalidOperationException("Memory is moving its data. Try again in a moment.");
        }
    }

    internal void Use(SearchClient connected)
    {
        TaskCompletionSource? waiting;
        using (gate.EnterScope())
        {
            client = connected;
            waiting = resumed;
            resumed = null;
        }
        waiting?.TrySetResult();
    }

    internal async Task<SearchClient?> PauseAsync(CancellationToken cancellationToken)
    {
        Task wait;
        using (gate.EnterScope())
        {
            resumed ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
            // A fresh drain signal unless an earlier pause still waits on the current one; with no
            // calls in flight it completes at once.
            if (drained.Task.IsCompleted)
            {
                drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            if (calls == 0)
            {
                drained.TrySetResult();
            }
            wait = drained.Task;
        }
        // The lock is released while waiting; once drained, the client is cleared, so Current
        // throws until the next Use.
        await wait.WaitAsync(cancellationToken).ConfigureAwait(false);
        using (gate.EnterScope())
        {
            var closed = client;
            client = null;
            return closed;
        }
    }

    public Task<SearchReply<SearchResult>> SearchAsync(SearchRequest request, CancellationToken cancellationToken = default)
        => CallAsync(client => client.SearchAsync(request, cancellationToken), cancellationToken);

    public Task<SearchReply<IndexedReadResult>> ReadAsync(IndexedReadRequest request, CancellationToken cancellationToken = default)
        => CallAsync(client => client.ReadAsync(request, cancellationToken), cancellationToken);

    public Task<StorageReply<MemoryWriteResult>> SaveAsync(MemorySave save, CancellationToken cancellationToken = default)
        => CallAsync(client => client.SaveAsync(save, cancellationToken), cancellationToken);

    public Task<StorageReply<MemoryWriteResult>> UpdateAsync(MemoryUpdate update, CancellationToken cancellationToken = default)
        => CallAsync(client => client.UpdateAsync(update, cancellationToken), cancellationToken);

    private async Task<T> CallAsync<T>(Func<SearchClient, Task<T>> call, CancellationToken cancellationToken)
    {
        SearchClient connected;
        while (true)
        {
            Task wait;
            using (gate.EnterScope())
            {
                // After waking, the loop checks again because another pause may have started
                // before this call got the lock.
                if (resumed is null)
                {
                    // With no pause pending and no client, as before the first Use, the call fails
                    // at once instead of waiting.
                    connected = client ?? throw new InvalidOperationException("The Memory plugin is not running.");
                    calls++;
                    break;
                }
                wait = resumed.Task;
            }
            await wait.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        try
        {
            return await call(connected).ConfigureAwait(false);
        }
        finally
        {
            using (gate.EnterScope())
            {
                calls--;
                // Only a pending pause needs the drain signal; with two calls in flight when
                // PauseAsync starts, the second to finish completes drained.
                if (calls == 0 && resumed is not null)
                {
                    drained.TrySetResult();
                }
            }
        }
    }
}
