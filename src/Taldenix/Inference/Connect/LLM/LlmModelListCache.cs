/*
 * Caches model lists per connection id, with at most one live fetch per model family inside an
 * epoch. GetAsync and RefreshAsync go through AcquireAsync, which starts a new epoch on refresh or
 * on a changed scope and links the old epoch to it through Next. When a family has no usable task,
 * AcquireAsync starts a background producer with Task.Run. The producer checks that its epoch is
 * still current, lists the models, builds a read-only copy with frozen sets and completes the
 * shared task under the gate. Waiters whose fetch was canceled because its epoch was replaced
 * follow Next to the newest epoch, and disposal clears all entries and retires the lifetime.
 */
using System.Collections.Frozen;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// A per-connection model list cache with a single producer per model family. Waiters of one
/// scope share an epoch; a refresh or a changed scope starts a fresh epoch. Never persisted.
/// </summary>
public sealed class LlmModelListCache : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Guards _entries, each epoch's Next and Families, and _disposed; producers take it again
    /// before they publish a result.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Maps a connection id to its current epoch; a replaced epoch stays reachable only through the
    /// Next links of older epochs that waiters still hold.
    /// </summary>
    private readonly Dictionary<string, Epoch> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Each AcquireAsync call and each producer holds a lease from this lifetime, and DisposeAsync
    /// retires it.
    /// </summary>
    private readonly LlmOperationLifetime _lifetime = new();
    /// <summary>
    /// Receives every producer failure through CompleteFailure; its ReleaseAsync is handed to
    /// RetireAsync on disposal.
    /// </summary>
    private readonly LlmCleanupOutcomes _cleanupOutcomes = new();
    private bool _disposed;

    /// <summary>
    /// Compared by value, so an epoch is reused only when both Version and
    /// ResolvedContinuationScope match.
    /// </summary>
    internal readonly record struct Scope(string Version, string ResolvedContinuationScope);
    private sealed class Epoch(Scope scope)
    {
        internal Scope Scope { get; } = scope;
        /// <summary>
        /// Set under the gate when a later epoch replaces this one, which lets waiters walk forward
        /// to the newest epoch.
        /// </summary>
        internal Epoch? Next { get; set; }
        /// <summary>
        /// A faulted or canceled task stays here until the next caller for that family replaces it.
        /// </summary>
        internal Dictionary<ModelCatalogFamily, Task<IReadOnlyList<LlmModel>>> Families { get; } = [];
    }

    /// <summary>
    /// Holds the client and snapshot only until the fetch ends; Clear drops both after publishing
    /// and again in finally.
    /// </summary>
    private sealed class Producer(ILlmClient client, LlmConnection snapshot)
    {
        internal ILlmClient? Client { get; private set; } = client;
        internal LlmConnection? Snapshot { get; private set; } = snapshot;

        internal void Clear()
        {
            Client = null;
            Snapshot = null;
        }
    }

    internal Task<IReadOnlyList<LlmModel>> GetAsync(
        string connectionId, Scope scope, ILlmClient client, LlmConnection snapshot,
        ModelCatalogFamily family, CancellationToken cancellationToken) =>
        AcquireAsync(connectionId, scope, client, snapshot, family, refresh: false, cancellationToken);

    internal Task<IReadOnlyList<LlmModel>> RefreshAsync(
        string connectionId, Scope scope, ILlmClient client, LlmConnection snapshot,
        ModelCatalogFamily family, CancellationToken cancellationToken) =>
        AcquireAsync(connectionId, scope, client, snapshot, family, refresh: true, cancellationToken);

    private async Task<IReadOnlyList<LlmModel>> AcquireAsync(
        string connectionId, Scope scope, ILlmClient client, LlmConnection snapshot,
        ModelCatalogFamily family, bool refresh, CancellationToken cancellationToken)
    {
        // The admission lease is taken first, and its token, not cancellationToken, is used by
        // every later check and wait.
        using var admission = _lifetime.Enter(cancellationToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(scope.Version);
        ArgumentNullException.ThrowIfNull(client); ArgumentNullException.ThrowIfNull(snapshot);
        if (!Enum.IsDefined(family)) {
            throw new ArgumentOutOfRangeException(nameof(family));
        }
        // A snapshot at version "v2" with a scope of "v1" is rejected.
        if (snapshot.Version != scope.Version)
            throw new ArgumentException("The catalog scope must match the admitted connection.", nameof(scope));
        ThrowIfCanceled(admission.Token);
        Epoch epoch; Task<IReadOnlyList<LlmModel>> fetch;
        Producer? producer = null; LlmOperationLifetime.Lease? operation = null;
        TaskCompletionSource<IReadOnlyList<LlmModel>>? completion = null;
        using (_gate.EnterScope()) {
            ThrowIfCanceled(admission.Token);
            ObjectDisposedException.ThrowIf(_disposed, this);
            _entries.TryGetValue(connectionId, out epoch!);
            // With a stored scope ("v1","a") and a request for ("v1","b"), a new epoch replaces
            // the old one. Producers of the old epoch then fail their epoch check and cancel.
            if (refresh || epoch is null || epoch.Scope != scope) {
                var prior = epoch;
                epoch = new Epoch(scope);
                if (prior is not null) prior.Next = epoch;
                _entries[connectionId] = epoch;
            }
            // A running or completed fetch is shared, while a faulted or canceled one is restarted
            // so that one failure does not stick to the epoch.
            if (!epoch.Families.TryGetValue(family, out fetch!) || fetch.IsCanceled || fetch.IsFaulted) {
                completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
                fetch = completion.Task;
                epoch.Families[family] = fetch;
                producer = new(client, snapshot);
                // This lease ignores the caller's token, so the fetch is not tied to any single
                // waiter; the producer disposes it.
                operation = _lifetime.Enter(CancellationToken.None);
                // A dedicated producer prevents the first caller's continuation or
                // cancellation from becoming the token used to produce the epoch.
                _ = Task.Run(() => ProduceFamilyAsync(connectionId, epoch, producer, operation, completion), CancellationToken.None);
            }
        }
        while (true) {
            try {
                // WaitAsync lets this caller stop waiting on its own token without canceling the
                // shared fetch for other waiters.
                var models = await fetch.WaitAsync(admission.Token).ConfigureAwait(false);
                ThrowIfCanceled(admission.Token);
                return models;
            } catch (OperationCanceledException) when (!admission.Token.IsCancellationRequested) {
                // The fetch was canceled because its epoch was replaced. Follow the
                // newest epoch instead of surfacing that cancellation to the caller.
                using (_gate.EnterScope()) {
                    // Without a newer epoch the cancellation did not come from a replacement, so
                    // it is surfaced unchanged.
                    if (_disposed || epoch.Next is null) throw;
                    while (epoch.Next is { } next) epoch = next;
                    // The newest epoch may lack this family when another family started it; a
                    // waiter of the same scope then installs a producer there, otherwise the
                    // cancellation is rethrown.
                    if (!epoch.Families.TryGetValue(family, out fetch!)) {
                        // A newest epoch with another scope belongs to a different request, and
                        // this caller's client and snapshot do not fit it.
                        if (epoch.Scope != scope) throw;
                        var target = epoch;
                        var nextCompletion = new TaskCompletionSource<IReadOnlyList<LlmModel>>(TaskCreationOptions.RunContinuationsAsynchronously);
                        fetch = nextCompletion.Task;
                        target.Families[family] = fetch;
                        var nextProducer = new Producer(client, snapshot);
                        var nextOperation = _lifetime.Enter(CancellationToken.None);
                        _ = Task.Run(() => ProduceFamilyAsync(connectionId, target, nextProducer, nextOperation, nextCompletion), CancellationToken.None);
                    }
                }
            }
        }
    }

    private async Task ProduceFamilyAsync(
        string connectionId, Epoch epoch, Producer? producer, LlmOperationLifetime.Lease? operation,
        TaskCompletionSource<IReadOnlyList<LlmModel>> completion)
    {
        using (operation) {
            try {
                // Checking before the call skips listing for an epoch that was already replaced or
                // disposed.
                CheckEpoch(connectionId, epoch, operation!.Token);
                var models = await producer!.Client!.ListModelsAsync(producer.Snapshot!, operation.Token).ConfigureAwait(false);
                CheckEpoch(connectionId, epoch, operation.Token);
                // Each model is rebuilt with its capability sets turned into frozen sets and its
                // catalog entry cloned, and the list is wrapped read-only, so all waiters share
                // one result whose sets are not the client's.
                models = Array.AsReadOnly([.. models.Select(static model => model with {
                    CatalogEntry = model.CatalogEntry?.Clone(),
                    Capabilities = model.Capabilities is null ? null : model.Capabilities with {
                        ReasoningLevels = model.Capabilities.ReasoningLevels.ToFrozenSet(),
                        PromptCache = model.Capabilities.PromptCache with {
                            Retentions = model.Capabilities.PromptCache.Retentions.ToFrozenSet() },
                        Tools = model.Capabilities.Tools with {
                            ChoiceModes = model.Capabilities.Tools.ChoiceModes.ToFrozenSet() },
                        Agent = model.Capabilities.Agent with {
                            SupportedRuntimePolicies = model.Capabilities.Agent.SupportedRuntimePolicies.ToFrozenSet() }
                    }
                })]);
                CheckEpoch(connectionId, epoch, operation.Token);
                producer.Clear();
                using (_gate.EnterScope()) {
                    // This final check runs under the same gate that replaces epochs, so no result
                    // is published for an epoch swapped out just before TrySetResult.
                    CheckEpochLocked(connectionId, epoch, operation.Token);
                    completion.TrySetResult(models);
                }
            } catch (Exception error) {
                // Any failure, including an epoch-replaced cancellation, completes the shared
                // task, so every waiter sees it through WaitAsync.
                CompleteFailure(completion, error);
            } finally {
                // Runs on failure paths too, where the Clear after publishing was never reached.
                producer!.Clear();
            }
        }
    }

    private void CompleteFailure<T>(TaskCompletionSource<T> completion, Exception error)
    {
        _cleanupOutcomes.Record(error);
        // A plain cancellation becomes a canceled task, which sends waiters into the
        // epoch-following catch. A cleanup failure, as judged by IsCleanupFailure, is stored as a
        // fault instead.
        if (error is OperationCanceledException canceled &&
            !LlmResourcePreparation.IsCleanupFailure(error)) {
            completion.TrySetCanceled(canceled.CancellationToken);
        } else {
            completion.TrySetException(error);
            // Reading Exception marks the fault as observed even when no waiter is left to await
            // it.
            _ = completion.Task.Exception; // Observe the single producer fault.
        }
    }

    private void ThrowIfCanceled(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Stopping of the lifetime is reported as an ObjectDisposedException, which is rethrown as
        // a cancellation carrying the token.
        try { _lifetime.ThrowIfStopping(); }
        catch (ObjectDisposedException error) {
            throw new OperationCanceledException(
                "Catalog production was canceled by retirement.", error, token);
        }
    }

    private void CheckEpoch(string connectionId, Epoch epoch, CancellationToken token)
    {
        ThrowIfCanceled(token);
        using (_gate.EnterScope()) CheckEpochLocked(connectionId, epoch, token);
    }

    private void CheckEpochLocked(string connectionId, Epoch epoch, CancellationToken token)
    {
        ThrowIfCanceled(token);
        // Identity is compared rather than scope, because a refresh creates a new epoch with an
        // equal scope.
        if (_disposed || !_entries.TryGetValue(connectionId, out var current) || !ReferenceEquals(epoch, current))
            throw new OperationCanceledException("The catalog epoch was replaced.", token);
    }

    /// <inheritdoc/>
    public ValueTask DisposeAsync()
    {
        // Under the gate, later acquires now throw ObjectDisposedException, and running producers
        // fail CheckEpochLocked.
        using (_gate.EnterScope()) { _disposed = true; _entries.Clear(); }
        return new(_lifetime.RetireAsync(_cleanupOutcomes.ReleaseAsync));
    }

    /// <inheritdoc/>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
