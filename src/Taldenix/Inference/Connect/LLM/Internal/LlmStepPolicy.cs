using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// What a step has already done, which is what bounds what may be done next.
/// </summary>
internal sealed record LlmStepRetryContext(
    IReadOnlyDictionary<LlmStepRetryKind, int> Retries,
    /// <summary>True once a response has been exposed for the current attempt;
    /// a transient failure is then no longer retried.</summary>
    bool OutputExposed,
    /// <summary>True when the request is not the model's turn but housekeeping,
    /// which has its own budget.</summary>
    bool SideRequest)
{
    public int Count(LlmStepRetryKind kind) =>
        Retries.GetValueOrDefault(kind);

    public int Total => Retries.Values.Sum();
}

/// <summary>
/// What the loop must do before trying again, and the reason for it. A null
/// retry means the failure is final.
/// </summary>
internal sealed record LlmStepRetry(
    LlmStepRetryKind Kind,
    /// <summary>How long to wait before trying again.</summary>
    TimeSpan Delay)
{
    /// <summary>True when the retry has to begin a step of its own.</summary>
    public bool NewStep { get; init; }

    /// <summary>What to say to the model before the retry, if anything.</summary>
    public string? Reminder { get; init; }
}

/// <summary>
/// Decides what happens after a model request fails.
///
/// One method, because the deciding involves both the failure and what the step
/// has already done, and those have to be seen together or a retry lands on top
/// of output the user has already received.
/// </summary>
internal sealed class DefaultStepRetryPolicy : ILlmStepRetryPolicy
{
    internal static readonly DefaultStepRetryPolicy Instance = new();

    public LlmStepRetry? Decide(Exception error, LlmStepRetryContext context)
    {
        // Housekeeping requests share one budget of two retries across all kinds, and a transient
        // retry is tried before a stream interruption.
        if (context.SideRequest)
        {
            if (context.Total >= 2)
            {
                return null;
            }

            if (RetryDelay(error, context.Total) is var delay && delay is not null)
            {
                return new(LlmStepRetryKind.Transient, delay.Value);
            }

            if (error is LlmProviderException { IsResponseStreamInterrupted: true })
            {
                // Waits one second per retry already spent, so the second retry waits two seconds.
                return new(
                    LlmStepRetryKind.StreamInterrupted,
                    TimeSpan.FromSeconds(context.Total + 1));
            }

            return null;
        }

        // A stream interruption is retried even after output has been exposed, but in a new step
        // so the retry is not appended to output the user already received.
        if (error is LlmProviderException { IsResponseStreamInterrupted: true })
        {
            if (context.Count(LlmStepRetryKind.StreamInterrupted) >= 2)
            {
                return null;
            }

            return new(
                LlmStepRetryKind.StreamInterrupted,
                TimeSpan.FromSeconds(context.Count(LlmStepRetryKind.StreamInterrupted) + 1))
            {
                NewStep = true,
            };
        }

        // Once output is exposed, a transient retry would repeat what the user already saw, so the
        // failure is final.
        if (context.OutputExposed
            || context.Count(LlmStepRetryKind.Transient) >= 2)
        {
            return null;
        }

        return RetryDelay(error, context.Count(LlmStepRetryKind.Transient)) is
            var transientDelay && transientDelay is not null
            ? new LlmStepRetry(LlmStepRetryKind.Transient, transientDelay.Value)
            : null;
    }

    private static TimeSpan? RetryDelay(Exception error, int attempt)
    {
        // Any HttpRequestException counts as transient; a provider error only counts for 429, 502,
        // 503 or 504.
        var retryable = error is HttpRequestException
            || error is LlmProviderException
            {
                StatusCode: HttpStatusCode.TooManyRequests
                or HttpStatusCode.BadGateway
                or HttpStatusCode.ServiceUnavailable
                or HttpStatusCode.GatewayTimeout,
            };
        if (!retryable)
        {
            return null;
        }

        // A server-given RetryAfter wins; otherwise the wait grows by 250 ms per attempt, so
        // attempt 1 waits 500 ms.
        var delay = (error as LlmProviderException)?.RetryAfter
            ?? TimeSpan.FromMilliseconds(250 * (attempt + 1));
        // A negative delay or one over 30 seconds makes the failure final rather than waiting that
        // long.
        return delay >= TimeSpan.Zero && delay <= TimeSpan.FromSeconds(30)
            ? delay
            : null;
    }
}

/// <summary>
/// Maps logical tool names to native names a runtime accepts, and back.
/// </summary>
internal sealed class LlmToolNames
{
    private readonly Func<string, bool> _isValidNative;
    private readonly Dictionary<string, string> _logical =
        new(StringComparer.Ordinal);

    private LlmToolNames(Func<string, bool> isValidNative)
    {
        _isValidNative = isValidNative;
    }

    /// <summary>Builds the mapping for the given logical names.</summary>
    internal static LlmToolNames Create(
        IEnumerable<string> logicalNames,
        Func<string, bool> isValidNative)
    {
        var names = new LlmToolNames(isValidNative);
        foreach (var logical in logicalNames)
        {
            // When two logical names map to the same native name, the first one kept wins and
            // later ones are dropped.
            names._logical.TryAdd(names.Native(logical), logical);
        }

        return names;
    }

    /// <summary>The name a name-restricting runtime actually receives.</summary>
    internal static string Alias(string logicalName) =>
        "t_" + Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(logicalName)))[..40];

    /// <summary>
    /// Names the runtime already accepts pass through unchanged and only rejected ones are aliased.
    /// </summary>
    internal string Native(string logicalName) =>
        _isValidNative(logicalName) ? logicalName : Alias(logicalName);

    /// <summary>The logical name for a native one, or null when it is unknown.</summary>
    internal string? Logical(string nativeName) => _logical.GetValueOrDefault(nativeName);
}
