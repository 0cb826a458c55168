/*
 * Reads the payload of a dot-separated token without checking any signature: the second segment is
 * base64url-decoded and parsed as JSON. ReadExpiration takes the numeric exp claim as Unix
 * seconds. A token with fewer than two segments, bad base64, invalid JSON or an out-of-range exp
 * yields null.
 */
using System;
using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class Jwt
{
    public static JsonElement? DecodePayload(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }
        var parts = token.Split('.');
        if (parts.Length < 2 || string.IsNullOrEmpty(parts[1]))
        {
            return null;
        }
        try
        {
            var segment = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: a 22-character segment gets (4 - 22 % 4) % 4 = 2 '='
            // signs, and a 24-character one gets none.
            segment = segment.PadRight(segment.Length + (4 - segment.Length % 4) % 4, '=');
            var bytes = System.Convert.FromBase64String(segment);
            using var document = JsonDocument.Parse(bytes);
            // Clone lets the element outlive the document that is disposed on return.
            return document.RootElement.Clone();
        }
        catch (Exception error) when (error is FormatException or JsonException)
        {
            return null;
        }
    }

    public static DateTimeOffset? ReadExpiration(string token)
    {
        var payload = DecodePayload(token);
        return payload is not { ValueKind: JsonValueKind.Object } element
            || !element.TryGetProperty("exp", out var exp)
            || exp.ValueKind != JsonValueKind.Number
            || !exp.TryGetInt64(out var seconds)
            ? null
            : TryUnixSeconds(seconds);
    }

    static DateTimeOffset? TryUnixSeconds(long seconds)
    {
        try
        {
            return DateTimeOffset.FromUnixTimeSeconds(seconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
