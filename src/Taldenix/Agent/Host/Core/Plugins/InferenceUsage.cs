/*
 * Keeps in-memory running counts of inference calls and reported tokens per usage key, and
 * notifies subscribers each time a call is recorded. Record folds one call's usage into an
 * immutable dictionary that is swapped atomically, so Snapshot readers get a consistent map
 * without locking. Embedding calls are recorded as input-only usage.
 */
using System.Collections.Immutable;
using Serilog;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Cumulative usage activity for one product/platform/model route.</summary>
/// <param name="Calls">Calls recorded for this route.</param>
/// <param name="UnknownCalls">Calls in this bucket with no observed usage.</param>
/// <param name="InputTokens">Reported input tokens.</param>
/// <param name="OutputTokens">Reported output tokens.</param>
/// <param name="TotalTokens">Reported total tokens.</param>
public sealed record InferenceUsageTotals(
    long Calls,
    long UnknownCalls,
    long InputTokens,
    long OutputTokens,
    long TotalTokens);

/// <summary>Process-scoped call and reported-token accounting for inference.</summary>
public sealed class InferenceUsage : IChangeNotifier
{
    private readonly ChangeFeed<InferenceUsageKey> changes = new(
        "Inference.UsageRecorded",
        nameof(InferenceUsage),
        Log.Logger);
    private ImmutableDictionary<InferenceUsageKey, InferenceUsageTotals> totals =
        ImmutableDictionary<InferenceUsageKey, InferenceUsageTotals>.Empty;

    /// <summary>
    /// The returned map is immutable, so callers can enumerate it while recording continues.
    /// </summary>
    public ImmutableDictionary<InferenceUsageKey, InferenceUsageTotals> Snapshot() =>
        Volatile.Read(in totals);

    /// <summary>Subscribes to every recorded usage key. This process-scoped view is not persisted.</summary>
    public async ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        // The changed key is dropped, so subscribers learn only that some total changed and must
        // call Snapshot to see which.
        return await changes.SubscribeAsync((_, token) => callback(token), cancellationToken)
            .ConfigureAwait(false);
    }

    internal void Record(InferenceUsageKey key, LlmUsage? usage)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Under contention AddOrUpdate reruns these delegates, so Add must stay free of side
        // effects.
        ImmutableInterlocked.AddOrUpdate(
            ref totals,
            key,
            _ => Add(new InferenceUsageTotals(0, 0, 0, 0, 0), usage),
            (_, current) => Add(current, usage));
        // Sent after the swap, so a subscriber that reads Snapshot sees this call's totals.
        changes.SendAsync(key);
    }

    internal void Record(InferenceUsageKey key, int embeddingInputTokens)
    {
        // For example, 120 embedding tokens are recorded as input 120, output 0 and total 120.
        Record(key, new LlmUsage(embeddingInputTokens, 0, embeddingInputTokens));
    }

    private static InferenceUsageTotals Add(InferenceUsageTotals current, LlmUsage? usage)
    {
        // All three counts must be present; usage with a null total counts as unknown and adds
        // none of its tokens.
        if (usage is not
            {
                InputTokens: { } input,
                OutputTokens: { } output,
                TotalTokens: { } total,
            })
        {
            return current with
            {
                Calls = current.Calls + 1,
                UnknownCalls = current.UnknownCalls + 1,
            };
        }

        return current with
        {
            Calls = current.Calls + 1,
            InputTokens = current.InputTokens + input,
            OutputTokens = current.OutputTokens + output,
            TotalTokens = current.TotalTokens + total,
        };
    }
}
