/*
 * Keeps, per connection and model, what a provider has revealed: a ratio of reported to locally
 * estimated tokens, a fixed framing overhead, a context limit and the settings the model refused.
 * The observe methods update a Facts entry under one lock. Correct and CorrectText scale new
 * estimates by that ratio, Limit prefers a learned limit over the connection's configured one, and
 * Read lists each fact with when it was learned. Only a changed limit is written to the optional
 * store, and this happens after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal sealed class LearnedModelContext : ILlmLearnedModelFacts
{
    static readonly LlmRefusedSettings[] RefusedFlags =
        [LlmRefusedSettings.Temperature, LlmRefusedSettings.Reasoning];
    /// <summary>
    /// An estimate at least this share of the usable window calibrates the ratio, while a smaller
    /// one only measures framing overhead.
    /// </summary>
    const double MinimumReportShare = 0.25;

    private readonly TimeProvider _time;
    private readonly Lock _sync = new();
    private readonly Dictionary<(string Connection, string Model), Facts> _facts = [];
    private readonly ILlmLearnedLimitStore? store;

    public LearnedModelContext(ILlmLearnedLimitStore? store = null, TimeProvider? time = null)
    {
        this.store = store;
        _time = time ?? TimeProvider.System;
    }

    internal void ObserveReport(
        string connectionId,
        string modelId,
        long estimated,
        long reported,
        long usableWindow)
    {
        if (estimated <= 0 || reported <= 0)
        {
            return;
        }
        using (_sync.EnterScope())
        {
            var entry = For(connectionId, modelId);
            // With a 40000-token window, an estimate of 20000 reported as 25150 sets the pair,
            // whereas 2000 reported as 2150 sets framing to 150; framing never goes below zero.
            if (estimated >= MinimumReportShare * usableWindow)
            {
                entry.Pair = (estimated, reported);
                entry.PairAt = _time.GetUtcNow();
            }
            else
            {
                entry.Framing = Math.Max(0, reported - estimated);
                entry.FramingAt = _time.GetUtcNow();
            }
        }
    }

    internal async Task ObserveRefusalAsync(
        string connectionId,
        string modelId,
        long estimated,
        long? reportedTokens,
        long? reportedLimit,
        long? knownLimit,
        CancellationToken cancellationToken)
    {
        long? changed;
        long value;
        using (_sync.EnterScope())
        {
            var entry = For(connectionId, modelId);
            var old = entry.Limit;
            // A reported token count always recalibrates. Otherwise the reported or known limit is
            // taken as the pair only if it implies a higher ratio than the current one.
            if (estimated > 0)
            {
                if (reportedTokens is > 0)
                {
                    entry.Pair = (estimated, reportedTokens.Value);
                    entry.PairAt = _time.GetUtcNow();
                }
                else if ((reportedLimit ?? knownLimit) is { } actual
                         && actual > 0
                         && actual / (double)estimated > Rate(entry))
                {
                    entry.Pair = (estimated, actual);
                    entry.PairAt = _time.GetUtcNow();
                }
            }
            // A reported limit wins. With neither a reported nor a known limit, the corrected size
            // of the refused request becomes the limit, and a known limit alone leaves the limit
            // unchanged.
            if (reportedLimit is > 0)
            {
                entry.Limit = reportedLimit;
            }
            else if (knownLimit is null && estimated > 0)
            {
                entry.Limit = Correct(entry, estimated);
            }
            changed = entry.Limit != old ? entry.Limit : null;
            if (changed is not null)
            {
                entry.LimitAt = _time.GetUtcNow();
            }
        }
        // The store is awaited outside the lock because a Lock scope cannot span an await.
        if (changed is { } newValue)
        {
            value = newValue;
            if (store is not null)
            {
                await store.SaveContextLimitAsync(connectionId, modelId, value, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    internal long Correct(string connectionId, string modelId, long estimated)
    {
        using (_sync.EnterScope())
        {
            // Without learned facts the estimate passes through unchanged.
            return _facts.TryGetValue((connectionId, modelId), out var entry)
                ? Correct(entry, estimated)
                : estimated;
        }
    }

    internal long CorrectText(
        string connectionId,
        string modelId,
        long estimated)
    {
        using (_sync.EnterScope())
        {
            // Scales by the ratio only, without adding framing.
            return _facts.TryGetValue((connectionId, modelId), out var entry)
                ? checked((long)Math.Ceiling(estimated * Rate(entry)))
                : estimated;
        }
    }

    internal long? Limit(
        string connectionId,
        LlmConnection connection,
        string modelId)
    {
        // lock on a Lock instance enters the same lock as EnterScope. A learned limit takes
        // precedence, then a positive configured limit, else null.
        lock (_sync)
        {
            if (_facts.TryGetValue((connectionId, modelId), out var entry)
                && entry.Limit is { } learned)
            {
                return learned;
            }
        }
        return connection.LearnedContextLimits.TryGetValue(modelId, out var known) && known > 0
            ? known
            : null;
    }

    internal void ObserveRefusedSettings(string connectionId, string modelId, LlmRefusedSettings settings)
    {
        using (_sync.EnterScope())
        {
            var entry = For(connectionId, modelId);
            // A time is stamped only when a flag is newly refused, so the first refusal time is
            // kept; all flags in settings are still merged into Refused.
            foreach (var flag in RefusedFlags)
            {
                if (settings.HasFlag(flag) && !entry.Refused.HasFlag(flag))
                {
                    entry.RefusedAt[flag] = _time.GetUtcNow();
                }
            }
            entry.Refused |= settings;
        }
    }

    public IReadOnlyList<LlmLearnedModelFact> Read(string connectionId)
    {
        var list = new List<LlmLearnedModelFact>();
        using (_sync.EnterScope())
        {
            foreach (var ((connection, model), entry) in _facts)
            {
                if (connection != connectionId)
                {
                    continue;
                }
                if (entry.Pair is not null)
                {
                    list.Add(new(
                        model,
                        "Estimated to reported token ratio",
                        Rate(entry).ToString("0.###", CultureInfo.InvariantCulture),
                        entry.PairAt));
                }
                // Framing is listed by its timestamp, because a learned framing of zero is still a
                // fact.
                if (entry.FramingAt is not null)
                {
                    list.Add(new(
                        model,
                        "Framing tokens",
                        entry.Framing.ToString(CultureInfo.InvariantCulture),
                        entry.FramingAt));
                }
                if (entry.Limit is { } learned)
                {
                    list.Add(new(model, "Learned context limit",
                        learned.ToString(CultureInfo.InvariantCulture), entry.LimitAt));
                }
                foreach (var flag in RefusedFlags)
                {
                    if (entry.Refused.HasFlag(flag))
                    {
                        list.Add(new(model, "Refused setting", flag.ToString(),
                            entry.RefusedAt.GetValueOrDefault(flag)));
                    }
                }
            }
        }
        return list;
    }

    internal LlmRefusedSettings RefusedSettings(string connectionId, string modelId)
    {
        using (_sync.EnterScope())
        {
            return _facts.TryGetValue((connectionId, modelId), out var entry)
                ? entry.Refused
                : LlmRefusedSettings.None;
        }
    }

    private Facts For(string connectionId, string modelId)
    {
        if (!_facts.TryGetValue((connectionId, modelId), out var entry))
        {
            _facts[(connectionId, modelId)] = entry = new();
        }
        return entry;
    }

    /// <summary>
    /// The numerator is the reported tokens net of framing, floored at 1: pair (20000, 25150) with
    /// framing 150 gives 25000 / 20000 = 1.25. Without a pair the ratio is 1.
    /// </summary>
    private static double Rate(Facts facts)
    {
        if (facts.Pair is not { } pair)
        {
            return 1.0;
        }
        return Math.Max(1, pair.reported - facts.Framing) / (double)pair.estimated;
    }

    /// <summary>
    /// Continuing that example, an estimate of 1000 becomes ceil(1250) + 150 = 1400; checked makes
    /// an overflow throw instead of wrapping.
    /// </summary>
    private static long Correct(Facts facts, long estimated)
    {
        return checked((long)Math.Ceiling(estimated * Rate(facts)) + facts.Framing);
    }

    /// <summary>
    /// Mutable entry guarded by _sync; each *At stamp records when its fact was last set, except
    /// RefusedAt, which keeps the first refusal time.
    /// </summary>
    private sealed class Facts
    {
        public (long estimated, long reported)? Pair { get; set; }
        public long Framing { get; set; }
        public long? Limit { get; set; }
        public LlmRefusedSettings Refused { get; set; }
        public DateTimeOffset? PairAt { get; set; }
        public DateTimeOffset? FramingAt { get; set; }
        public DateTimeOffset? LimitAt { get; set; }
        public Dictionary<LlmRefusedSettings, DateTimeOffset> RefusedAt { get; } = [];
    }
}
