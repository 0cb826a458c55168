/*
 * Keeps a copy-on-write list of continuation handlers registered by features and, when a
 * conversation goes idle, asks them in turn for follow-up input. Registering adds an entry under
 * the lock and returns a handle whose disposal removes that exact entry and then calls the
 * manager's WakeWaitingWorkers. AskAsync reads one snapshot of the list, so changes made during a
 * pass do not affect it. After Stop cancels the shared token, AskAsync returns an empty answer.
 * Request and activity reads go straight to the manager.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

internal sealed class SessionContinuations(SessionManager manager, Serilog.ILogger logger)
    : IConversationContinuations
{
    private readonly Lock gate = new();
    private readonly CancellationTokenSource stopping = new();
    private ImmutableArray<Entry> handlers = [];

    internal async Task<ContinuationAnswer> AskAsync(ConversationIdle idle)
    {
        ImmutableArray<Entry> attached;
        // Only the array reference is read under the lock, so the awaits below run without holding
        // it.
        lock (gate) attached = handlers;
        var token = stopping.Token;
        var none = new ContinuationAnswer(null, null, false);
        var keepWaiting = false;
        ContinuationAnswer? kept = null;

        // Handlers run in ascending ordinal FeatureId order and are awaited one at a time: the first reply
        // carrying input rides back, while KeepWaiting replies are collected from every handler.
        foreach (var entry in attached.OrderBy(item => item.FeatureId, StringComparer.Ordinal))
        {
            if (token.IsCancellationRequested) return none;
            try
            {
                var reply = await entry.Handler.ContinueAsync(idle, token).ConfigureAwait(false);
                // Later handlers still run, but `??=` drops their input; if handlers "a" and "b"
                // both return input, the answer carries "a".
                if (reply.Input is not null)
                    kept ??= new ContinuationAnswer(entry.FeatureId, reply.Input, false);

                keepWaiting |= reply.KeepWaiting;
            }
            catch (Exception error)
            {
                // A throwing handler is logged and skipped, and the remaining handlers are still
                // asked.
                logger.Warning(
                    "Continuation handler {FeatureId} failed for {OwnerId}: {Shape}",
                    entry.FeatureId,
                    idle.Owner.Id,
                    ExceptionLogText.Shape(error));
            }
        }

        if (token.IsCancellationRequested) return none;
        // KeepWaiting is reported only when no handler gave input; an answer with input always has
        // KeepWaiting false.
        return kept ?? new ContinuationAnswer(null, null, keepWaiting);
    }

    internal void Stop()
    {
        stopping.Cancel();
    }

    private void Remove(Entry entry)
    {
        lock (gate) handlers = handlers.Remove(entry);
        manager.WakeWaitingWorkers();
    }

    // Registration plumbing

    private sealed record Entry(string FeatureId, IConversationContinuationHandler Handler)
    {
        /// <summary>
        /// Reference equality lets the same feature and handler register twice, with each disposal
        /// removing only its own entry, where value equality would remove the first equal one.
        /// </summary>
        public bool Equals(Entry? other) => ReferenceEquals(this, other);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    }

    internal sealed record ContinuationAnswer(
        string? FeatureId, PromptInput? Input, bool KeepWaiting);

    internal bool HasHandlers { get { lock (gate) { return handlers.Length != 0; } } }

    public ValueTask<IPluginRegistration> RegisterAsync(
        string featureId, IConversationContinuationHandler handler, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(featureId);
        ArgumentNullException.ThrowIfNull(handler);
        cancellationToken.ThrowIfCancellationRequested();
        var entry = new Entry(featureId, handler);
        lock (gate)
        {
            handlers = handlers.Add(entry);
        }
        return new ValueTask<IPluginRegistration>(new Registration(this, entry));
    }

    public Task<ContinuationRequestOutcome> RequestAsync(
        ConversationOwner owner, ContinuationStopPolicy stopPolicy, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        return manager.RequestContinuationAsync(owner, stopPolicy, cancellationToken);
    }

    public Task<ConversationActivity> ReadActivityAsync(
        ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        return manager.ReadActivityAsync(owner, cancellationToken);
    }

    private sealed class Registration(SessionContinuations owner, Entry entry) : IPluginRegistration
    {
        public ValueTask DisposeAsync()
        {
            owner.Remove(entry);
            return ValueTask.CompletedTask;
        }
    }
}
