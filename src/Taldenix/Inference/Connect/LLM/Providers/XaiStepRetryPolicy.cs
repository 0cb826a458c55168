/*
 * Decides whether and when a failed model step is retried, returning null to give up. Decide tests
 * error shapes in a fixed order: non-retryable or context overflow, repetition loop, stream idle
 * timeout, unauthorized, rate limit, then transient network and server errors. Each kind has its
 * own attempt budget, read from the context's per-kind counts. Retries are marked as a new step
 * when output was already exposed.
 */
using Taldenix.Inference.Common;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>Names Grok's recovery for a failure before any output is made current.</summary>
internal static class XaiStepRetryPolicy {
    internal const int MaxTransientSends = 15;
    internal const int MaxRepetitionResamples = 2;
    internal static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan MaxRateLimitWait = TimeSpan.FromSeconds(120);
    internal static readonly TimeSpan[] UnauthorizedWaits = new[] { TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4) };
    internal static readonly TimeSpan[] IdleWaits = new[] { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30) };
    internal static LlmStepRetry Decide(Exception error, LlmStepRetryContext context, Func<double> random) {
        // Every retry built here inherits NewStep from whether output was already exposed; the
        // repetition branch sets it explicitly instead.
        LlmStepRetry Retry(LlmStepRetryKind kind, TimeSpan delay)
            => new(kind, delay) { NewStep = context.OutputExposed };
        TimeSpan Jitter(TimeSpan delay)
            => TimeSpan.FromTicks((long)(delay.Ticks * (0.8 + 0.4 * random())));
        // Checked first, so an error marked non-retryable is never retried even if its code or
        // status matches a later branch.
        if (error is LlmProviderException { ShouldRetry: false } or LlmProviderException { IsContextOverflow: true })
            return null;
        if (error is LlmProviderException { ProviderCode: "grok_repetition_loop" }) {
            if (context.Count(LlmStepRetryKind.RepetitionLoop) >= MaxRepetitionResamples)
                return null;
            // Resamples immediately, always as a new step, carrying a reminder about repetition; a
            // third loop gives up.
            return new(LlmStepRetryKind.RepetitionLoop, TimeSpan.Zero) {
                NewStep = true,
                Reminder = "<system_reminder>Your messages have been flagged as looping. Your response has been flagged as repeating the same text pattern. Avoid excessive repetition. If you are having trouble ask the user for guidance.</system_reminder>"
            };
        }
        if (error is LlmProviderException { ProviderCode: "grok_stream_idle_timeout" }) {
            var kind = LlmStepRetryKind.IdleTimeout;
            // The Nth idle timeout waits IdleWaits[N]: 2 s, 10 s, then 30 s, and a fourth timeout
            // gives up.
            return context.Count(kind) < IdleWaits.Length ? Retry(kind, IdleWaits[context.Count(kind)]) : null;
        }
        // Only authentication failures caused by an HTTP 401 are retried here, waiting 0, 1, 2 and
        // 4 seconds.
        if (error is InferenceException { Code: InferenceFailureCode.AuthenticationRequired } &&
            error.InnerException is LlmProviderException { StatusCode: System.Net.HttpStatusCode.Unauthorized }) {
            var kind = LlmStepRetryKind.Unauthorized;
            return context.Count(kind) < UnauthorizedWaits.Length ? Retry(kind, UnauthorizedWaits[context.Count(kind)]) : null;
        }
        var delay = (error as LlmProviderException)?.RetryAfter;
        if (error is LlmProviderException { StatusCode: System.Net.HttpStatusCode.TooManyRequests }) {
            // A rate limit is retried only if no retry of any kind has happened yet in this
            // context.
            if (context.Total != 0)
                return null;
            // A positive provider delay is honoured without jitter, capped at 120 s; otherwise
            // about 2 s with jitter.
            return Retry(LlmStepRetryKind.RateLimited, delay > TimeSpan.Zero ? Cap(delay.Value, MaxRateLimitWait) : Jitter(TimeSpan.FromSeconds(2)));
        }
        // Transient covers request exceptions, 500–599 statuses other than 525 and 526, and
        // interrupted response streams.
        if (error is System.Net.Http.HttpRequestException or LlmProviderException { StatusCode: >= System.Net.HttpStatusCode.InternalServerError and <= (System.Net.HttpStatusCode)599
            and not (System.Net.HttpStatusCode)525 and not (System.Net.HttpStatusCode)526 } or LlmProviderException { IsResponseStreamInterrupted: true }) {
            var kind = LlmStepRetryKind.Transient;
            var count = context.Count(kind);
            // Allows up to 15 transient retries.
            if (count >= MaxTransientSends)
                return null;
            // Without a provider delay, the first HttpRequestException waits 200 ms; otherwise
            // backoff is 2·2^count seconds capped at 30 (count 0 → 2 s, 2 → 8 s, 4 or more → 30
            // s). Every option is jittered.
            var raw = delay > TimeSpan.Zero ? Cap(delay.Value, MaxBackoff)
                : error is System.Net.Http.HttpRequestException && count == 0 ? TimeSpan.FromMilliseconds(200)
                : TimeSpan.FromSeconds(Math.Min(2 * Math.Pow(2, count), MaxBackoff.TotalSeconds));
            return Retry(kind, Jitter(raw));
        }
        return null;
    }

    private static TimeSpan Cap(TimeSpan delay, TimeSpan cap)
        => delay < cap ? delay : cap;
}
