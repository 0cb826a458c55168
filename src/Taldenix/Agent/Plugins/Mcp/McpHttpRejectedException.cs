using System.Net.Http.Headers;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// A remote rejected the request as a matter of policy rather than failing
/// in transport. <see cref="RetryAfter"/> is the delay the remote asked for,
/// when it gave one.
/// </summary>
internal sealed class McpHttpRejectedException(string message, System.Net.HttpStatusCode status, TimeSpan? retryAfter)
    : HttpRequestException(message, null, status)
{
    /// <summary>
    /// Upper bound on how much of a rejected response body is carried along with the exception.
    /// </summary>
    internal const int MaxBodyExcerpt = 200;

    internal TimeSpan? RetryAfter { get; } = retryAfter;
}
