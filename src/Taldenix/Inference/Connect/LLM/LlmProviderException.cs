/*
 * Carries the details of a failed LLM provider call: transport, HTTP status, provider error code,
 * request id, retry delay and a sanitized response body. Flags mark context overflow and
 * interrupted response streams.
 */
using System.Net;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM;

public sealed class LlmProviderException(
    string message,
    LlmTransport transport,
    HttpStatusCode? statusCode = null,
    string? providerCode = null,
    string? requestId = null,
    TimeSpan? retryAfter = null,
    string? sanitizedResponseBody = null,
    Exception? innerException = null,
    bool isContextOverflow = false,
    bool isResponseStreamInterrupted = false)
    : Exception(message, innerException)
{
    public LlmTransport Transport { get; } = transport;
    public HttpStatusCode? StatusCode { get; } = statusCode;
    public string? ProviderCode { get; } = providerCode;
    public string? RequestId { get; } = requestId;
    /// <summary>
    /// Null when no retry decision was attached; only code in this assembly can set it, through an
    /// initializer.
    /// </summary>
    internal bool? ShouldRetry { get; init; }
    public TimeSpan? RetryAfter { get; } = retryAfter;
    public string? SanitizedResponseBody { get; } = sanitizedResponseBody;
    public bool IsContextOverflow { get; } = isContextOverflow;
    public bool IsResponseStreamInterrupted { get; } = isResponseStreamInterrupted;

    /// <summary>
    /// Null unless token usage was known when the exception was created.
    /// </summary>
    public LlmUsage? Usage { get; init; }
    /// <summary>
    /// Raw input-token count and context limit as the provider reported them, kept internal and
    /// null when absent.
    /// </summary>
    internal long? ReportedInputTokens { get; init; }
    internal long? ReportedContextLimit { get; init; }
    internal LlmRefusedSettings? RefusedSettings { get; init; }
}
