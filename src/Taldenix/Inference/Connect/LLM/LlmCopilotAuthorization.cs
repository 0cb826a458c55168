/*
 * Carries the data for two sign-in flows. The device-code flow reports retriable polling states
 * through LlmAuthPendingException, and AfterPending adjusts the polling interval. The browser
 * flow's result can be pasted back as either a full redirect URL or a "code#state" string.
 * ParsePastedCode only extracts the code and state and does not compare state with any session.
 * Every ToString override prints only a fixed redacted text.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>Device-code metadata displayed to a person while polling completes.</summary>
public sealed record LlmDeviceCode
{
    public LlmDeviceCode(string VerificationUrl, string UserCode, string DeviceAuthId, int IntervalSeconds) =>
        (this.VerificationUrl, this.UserCode, this.DeviceAuthId, this.IntervalSeconds) = (VerificationUrl, UserCode, DeviceAuthId, IntervalSeconds);
    public string VerificationUrl { get; init; }
    public string UserCode { get; init; }
    public string DeviceAuthId { get; init; }
    public int IntervalSeconds { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public override string ToString() => "LlmDeviceCode { Redacted }";
    /// <summary>
    /// On slow-down the interval grows by 5 seconds on a copy, so 5 becomes 10. checked throws
    /// OverflowException instead of wrapping to a negative interval, and without slow-down the same
    /// instance is returned.
    /// </summary>
    internal LlmDeviceCode AfterPending(LlmAuthPendingException pending) => pending.SlowDown ? this with { IntervalSeconds = checked(IntervalSeconds + 5) } : this;
    public void Deconstruct(out string VerificationUrl, out string UserCode, out string DeviceAuthId, out int IntervalSeconds) =>
        (VerificationUrl, UserCode, DeviceAuthId, IntervalSeconds) = (this.VerificationUrl, this.UserCode, this.DeviceAuthId, this.IntervalSeconds);
}

/// <summary>A complete browser authorization challenge and its loopback destination.</summary>
public sealed record LlmAuthorizationSession
{
    public required string AuthorizeUrl { get; init; }
    public required string State { get; init; }
    public required string CodeVerifier { get; init; }
    public required string RedirectUri { get; init; }
    public override string ToString() => "LlmAuthorizationSession { Redacted }";
}

/// <summary>The authorization code and anti-forgery state returned to the application.</summary>
public sealed record LlmRedirectResult(string Code, string State)
{
    public override string ToString() => "LlmRedirectResult { Redacted }";

    /// <summary>Accepts a whole redirect URL or manually copied <c>code#state</c> value.</summary>
    public static LlmRedirectResult ParsePastedCode(string pasted)
    {
        // A null input becomes an empty string and is rejected by the next line, just like
        // whitespace-only input.
        var value = (pasted ?? string.Empty).Trim();
        if (value.Length == 0) throw new FormatException("Paste the complete authorization code.");
        // Only absolute http or https URLs are read as redirects, and any other text falls through
        // to '#' parsing.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
        {
            var query = ParseQuery(uri.Query);
            return query.TryGetValue("code", out var code) && query.TryGetValue("state", out var state) && code.Length > 0 && state.Length > 0
                ? new LlmRedirectResult(code, state) : throw new FormatException("That URL does not contain an authorization code and state.");
        }
        // The split is at the first '#', so "abc#de#f" yields code "abc" and state "de#f".
        var separator = value.IndexOf('#', StringComparison.Ordinal);
        // The bounds require both sides to be non-empty, so "#x" and "x#" both throw.
        return separator > 0 && separator < value.Length - 1
            ? new LlmRedirectResult(value[..separator], value[(separator + 1)..])
            : throw new FormatException("Paste the whole code, including the '#' and state value.");
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // TrimStart removes the leading '?' of Uri.Query, and empty pieces from "&&" are dropped.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=', StringComparison.Ordinal);
            // A pair with no '=' or an empty name is skipped, so "?code" adds no entry.
            if (separator <= 0) continue;
            // A later duplicate overwrites an earlier one, so "?code=a&code=b" gives "b".
            // UnescapeDataString decodes %XX sequences but leaves '+' as it is.
            values[Uri.UnescapeDataString(pair[..separator])] = Uri.UnescapeDataString(pair[(separator + 1)..]);
        }
        return values;
    }
}

/// <summary>Retriable Device Flow state reported by GitHub.</summary>
public sealed class LlmAuthPendingException : Exception
{
    public LlmAuthPendingException(string message) : base(message) { }
    public bool SlowDown { get; init; }
}
