/*
 * Converts between context cache requests and Google cache JSON. Snapshot validates a creation
 * request against the current time and returns a normalized copy; AddExpiration then writes its
 * ttl or expireTime field using Duration or Timestamp, and ValidatePage checks a list request.
 * Going the other way, Page walks a list response and passes each item to a caller-supplied
 * delegate, which Receipt can serve, reading name, model, expiry and optional usage. Malformed or
 * unrepresentable fields throw the JsonException built by InvalidReceipt instead of yielding a
 * partial record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static partial class GoogleCacheData
{
    /// <summary>
    /// Upper bound, in ticks, that Duration accepts for a TTL; longer spans throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    private const long MaximumDurationTicks = 3_155_760_000_009_999_999L;

    /// <summary>
    /// Returns a copy of the request whose Messages and Tools come from ClientTools.Snapshot; every
    /// other field keeps the request's own value.
    /// </summary>
    internal static LlmContextCacheCreate Snapshot(LlmContextCacheCreate request, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ModelId);
        ArgumentNullException.ThrowIfNull(request.Correlation);
        // A TTL and an absolute expiry are mutually exclusive, though either one or neither may be
        // set.
        if (request.TimeToLive is not null && request.ExpiresAt is not null)
        { throw new ArgumentException("Cache creation cannot specify both TTL and expiry."); }
        // Duration is called only for its checks, so a TTL of zero or less, or one above
        // MaximumDurationTicks, throws here.
        if (request.TimeToLive is { } ttl)
        { Duration(ttl); }
        // Expiry must be strictly later than now, so an ExpiresAt equal to now is rejected.
        if (request.ExpiresAt is { } expires && expires <= now)
        { throw new ArgumentOutOfRangeException(nameof(request), "Cache expiry must be in the future."); }
        // A display name is optional, but when set it must match the correlation's reconciliation
        // display name exactly, by ordinal comparison.
        if (request.DisplayName is not null && request.DisplayName != request.Correlation.ReconciliationDisplayName)
        { throw new ArgumentException("Cache display name conflicts with the reconciliation display name."); }

        // Wraps the cache fields in a chat request so the shared ClientTools snapshot and
        // validation can run over them.
        LlmChatRequest chat = ClientTools.Snapshot(new LlmChatRequest
        {
            ModelId = request.ModelId,
            Instructions = request.Instructions,
            Messages = request.Messages,
            Tools = request.Tools,
            ToolChoice = request.ToolChoice,
            Resources = request.Resources
        });
        ClientTools.Validate(chat, false);
        return request with { Messages = chat.Messages, Tools = chat.Tools };
    }

    /// <summary>
    /// Writes at most one expiry field. A set TTL wins and returns early; otherwise expireTime is
    /// written if ExpiresAt is set, and with neither the payload is left unchanged.
    /// </summary>
    internal static void AddExpiration(JsonObject payload, LlmContextCacheCreate request)
    {
        if (request.TimeToLive is { } ttl)
        { payload["ttl"] = Duration(ttl); return; }
        if (request.ExpiresAt is { } expires)
        { payload["expireTime"] = Timestamp(expires); }
    }

    /// <summary>
    /// Formats a positive span as decimal seconds with up to seven fraction digits and an s suffix.
    /// Dividing as decimal keeps tick precision exact: 90 seconds gives "90s", 1.5 seconds gives
    /// "1.5s" and one tick gives "0.0000001s".
    /// </summary>
    internal static string Duration(TimeSpan value)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(value, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(value.Ticks, MaximumDurationTicks);
        return ((decimal)value.Ticks / TimeSpan.TicksPerSecond)
            .ToString("0.#######", CultureInfo.InvariantCulture) + "s";
    }

    /// <summary>
    /// Converts to UTC and writes a literal Z with up to seven fraction digits; the F specifiers
    /// drop trailing zeros.
    /// </summary>
    internal static string Timestamp(DateTimeOffset value)
        => value.ToUniversalTime().ToString(
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads one cache resource object. The caller supplies the scope id, a name check, a model
    /// mapping and the vertex flag. The name, model and expireTime fields are required, while
    /// displayName, createTime, updateTime and usageMetadata are optional.
    /// </summary>
    internal static LlmContextCache Receipt(
        JsonElement root,
        string scopeId,
        Action<string> validateResource,
        Func<string, string> resolveModel,
        bool vertex)
    {
        RequireObject(root);
        string name = RequiredString(root, "name");
        validateResource(name);
        // The returned reference holds the mapped model rather than the raw field.
        string model = resolveModel(RequiredString(root, "model"));
        DateTimeOffset expires = ReadTimestamp(RequiredString(root, "expireTime"));
        LlmContextCacheUsage? usage = null;
        // A missing or JSON null usageMetadata leaves usage null, while any other non-object value
        // throws.
        if (root.TryGetProperty("usageMetadata", out JsonElement counts) && counts.ValueKind is not JsonValueKind.Null)
        {
            RequireObject(counts);
            // totalTokenCount is always read; text and image counts and audio and video durations
            // are read only when vertex is true and are null otherwise.
            usage = new LlmContextCacheUsage(
                Count(counts, "totalTokenCount"),
                vertex ? Count(counts, "textCount") : null,
                vertex ? Count(counts, "imageCount") : null,
                vertex ? Seconds(counts, "audioDurationSeconds") : null,
                vertex ? Seconds(counts, "videoDurationSeconds") : null);
        }
        return new LlmContextCache(
            new LlmExplicitCacheReference(name, model, scopeId, expires),
            OptionalString(root, "displayName"),
            OptionalTimestamp(root, "createTime"),
            OptionalTimestamp(root, "updateTime"),
            expires,
            usage);
    }

    /// <summary>
    /// Throws ArgumentNullException for a null request and ArgumentOutOfRangeException when
    /// PageSize is above 1000.
    /// </summary>
    internal static void ValidatePage(LlmContextCacheList request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(request.PageSize, 1000);
    }

    /// <summary>
    /// Items are converted in array order by the supplied delegate, and nextPageToken is carried
    /// through unchanged.
    /// </summary>
    internal static LlmContextCachePage Page(JsonElement root, Func<JsonElement, LlmContextCache> receipt)
    {
        RequireObject(root);
        List<LlmContextCache> items = [];
        // A missing or JSON null cachedContents yields an empty page; a present non-array value
        // throws.
        if (root.TryGetProperty("cachedContents", out JsonElement contents) && contents.ValueKind is not JsonValueKind.Null)
        {
            if (contents.ValueKind is not JsonValueKind.Array)
            { throw InvalidReceipt(); }
            foreach (JsonElement item in contents.EnumerateArray())
            { items.Add(receipt(item)); }
        }
        return new LlmContextCachePage(items, OptionalString(root, "nextPageToken"));
    }

    /// <summary>
    /// Parses an RFC 3339-shaped timestamp into UTC. The regex allows nine fraction digits but the
    /// parse format holds seven, so digits eight and nine must be zero and are cut: .123456700
    /// becomes .1234567, while .123456789 throws.
    /// </summary>
    internal static DateTimeOffset ReadTimestamp(string value)
    {
        Match match = TimestampSyntax().Match(value);
        if (!match.Success)
        { throw InvalidReceipt(); }
        Group fraction = match.Groups[1];
        if (fraction.Length > 7)
        {
            if (fraction.ValueSpan[7..].ContainsAnyExcept('0'))
            { throw InvalidReceipt(); }
            value = value.Remove(fraction.Index + 7, fraction.Length - 7);
        }
        // Only the fraction can contain a dot, so its presence picks the format; K accepts either
        // Z or a numeric offset.
        string format = value.Contains('.', StringComparison.Ordinal)
            ? "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"
            : "yyyy-MM-dd'T'HH:mm:ssK";
        // The regex checks only shape, so out-of-range fields such as a thirteenth month fail here
        // and throw.
        if (!DateTimeOffset.TryParseExact(
                value,
                format,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTimeOffset parsed))
        { throw InvalidReceipt(); }
        return parsed.ToUniversalTime();
    }

    /// <summary>
    /// An empty string is not treated as absent: it reaches ReadTimestamp, fails the regex and
    /// throws.
    /// </summary>
    private static DateTimeOffset? OptionalTimestamp(JsonElement root, string field)
        => OptionalString(root, field) is { } value ? ReadTimestamp(value) : null;

    /// <summary>
    /// Reads a non-negative whole count sent as a JSON number or as a string holding one. A missing
    /// or null value gives null. For example, "1.5e3" gives digits 15 and scale 3 − 1 = 2, so 1500;
    /// "2.00" gives 200 divided by 10^2 with no remainder, so 2; "12e-1" leaves remainder 2 and
    /// throws.
    /// </summary>
    private static long? Count(JsonElement root, string field)
    {
        if (!root.TryGetProperty(field, out JsonElement value) || value.ValueKind is JsonValueKind.Null)
        { return null; }
        string? raw = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null
        };
        if (raw is null)
        { throw InvalidReceipt(); }

        using JsonDocument number = JsonDocument.Parse(raw);
        // Re-parsing confirms JSON number syntax, so a string such as "abc" throws before any
        // manual parsing.
        if (number.RootElement.ValueKind is not JsonValueKind.Number)
        { throw InvalidReceipt(); }

        // The exponent is parsed as a BigInteger so that huge exponents cannot overflow.
        int exponentSeparator = raw.IndexOfAny(['e', 'E']);
        string coefficient = exponentSeparator < 0 ? raw : raw[..exponentSeparator];
        System.Numerics.BigInteger exponent = exponentSeparator < 0
            ? System.Numerics.BigInteger.Zero
            : System.Numerics.BigInteger.Parse(
                raw.AsSpan(exponentSeparator + 1),
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture);
        int decimalPoint = coefficient.IndexOf('.');
        int fractionDigits = decimalPoint < 0 ? 0 : coefficient.Length - decimalPoint - 1;
        System.Numerics.BigInteger digits = System.Numerics.BigInteger.Parse(
            decimalPoint < 0 ? coefficient : coefficient.Remove(decimalPoint, 1),
            CultureInfo.InvariantCulture);
        // Negative counts throw; "-0" parses to zero with sign 0 and returns 0.
        if (digits.Sign < 0)
        { throw InvalidReceipt(); }
        // Zero returns before any scaling, so "0e999999" is accepted without computing a power.
        if (digits.IsZero)
        { return 0; }

        System.Numerics.BigInteger scale = exponent - fractionDigits;
        if (scale >= 0)
        {
            // Any non-zero value multiplied by more than 10^18 exceeds long.MaxValue, so this
            // check rejects early and keeps the int cast small.
            if (scale > 18)
            { throw InvalidReceipt(); }
            digits *= System.Numerics.BigInteger.Pow(10, (int)scale);
        }
        else
        {
            // digits has at most coefficient.Length decimal digits, so a larger divisor could only
            // leave a remainder; this check throws early and keeps the int cast in range.
            if (-scale > coefficient.Length)
            { throw InvalidReceipt(); }
            digits = System.Numerics.BigInteger.DivRem(
                digits,
                System.Numerics.BigInteger.Pow(10, (int)-scale),
                out System.Numerics.BigInteger remainder);
            if (!remainder.IsZero)
            { throw InvalidReceipt(); }
        }
        // Values above long.MaxValue throw instead of wrapping.
        if (digits > long.MaxValue)
        { throw InvalidReceipt(); }
        return (long)digits;
    }

    /// <summary>
    /// A null count makes the lifted comparison false and returns null. Larger counts throw, and
    /// the checked multiplication guards the same limit.
    /// </summary>
    private static TimeSpan? Seconds(JsonElement root, string field)
    {
        long? count = Count(root, field);

        if (count > TimeSpan.MaxValue.Ticks / TimeSpan.TicksPerSecond)
        { throw InvalidReceipt(); }

        return count is { } value
            ? TimeSpan.FromTicks(checked(value * TimeSpan.TicksPerSecond))
            : null;
    }

    /// <summary>
    /// Missing, null and empty values all throw, so a required field is never empty.
    /// </summary>
    private static string RequiredString(JsonElement root, string field)
    {
        string? value = OptionalString(root, field);
        return value is { Length: > 0 } ? value : throw InvalidReceipt();
    }

    /// <summary>
    /// A missing field or a JSON null gives null, while any non-string kind, such as a number,
    /// throws.
    /// </summary>
    private static string? OptionalString(JsonElement root, string field)
    {
        if (!root.TryGetProperty(field, out JsonElement value) || value.ValueKind is JsonValueKind.Null)
        { return null; }
        if (value.ValueKind is not JsonValueKind.String)
        { throw InvalidReceipt(); }
        return value.GetString();
    }

    private static void RequireObject(JsonElement value)
    {
        if (value.ValueKind is not JsonValueKind.Object)
        { throw InvalidReceipt(); }
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so callers can write throw InvalidReceipt()
    /// inside expressions.
    /// </summary>
    private static JsonException InvalidReceipt()
        => new("Google returned invalid or unrepresentable cache facts.");

    /// <summary>
    /// Source-generated pattern for accepted timestamps; group 1 captures the fraction digits that
    /// ReadTimestamp trims.
    /// </summary>
    [GeneratedRegex(
        @"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.([0-9]{1,9}))?(?:Z|[+-][0-9]{2}:[0-9]{2})$",
        RegexOptions.CultureInvariant)]
    private static partial Regex TimestampSyntax();
}
