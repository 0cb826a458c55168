using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// Enriches the OpenAI-compatible chat usage block with xAI's server-side metering: provider cost
/// and per-tool hosted-call counts.
internal static class XaiUsage
{
    /// <summary>
    /// Without an observed usage record or a `usage` object there is nothing to add to, so the
    /// result is null.
    /// </summary>
    internal static LlmUsage? Enrich(LlmUsage? observed, JsonElement root) =>
        observed is not null && LlmJson.GetObject(root, "usage") is { } usage ? EnrichUsage(observed, usage) : null;

    /// Reads xAI's exact USD-tick cost and per-tool call counts from the `usage` block
    /// (`cost_in_usd_ticks`, `server_side_tool_usage_details`, `num_sources_used`). A missing or
    /// non-integral guide never fails the call; it simply declines to provide metering.
    private static LlmUsage EnrichUsage(LlmUsage observed, JsonElement usage)
    {
        Dictionary<LlmHostedToolKind, int>? calls = null;
        if (LlmJson.GetObject(usage, "server_side_tool_usage_details") is { } details)
        {
            // Present but empty details give an empty map rather than null, which tells "no calls
            // reported" apart from "no details".
            calls = new Dictionary<LlmHostedToolKind, int>();
            foreach (var (field, kind) in s_hostedToolCounters)
            {
                if (ReadCount(details, field) is { } count)
                    calls.Add(kind, count);
            }
        }
        return observed with
        {
            ProviderReportedCostUsd = ReadCost(usage),
            HostedToolCalls = calls,
            HostedToolCallCount = ReadCount(usage, "num_server_side_tools_used"),
            HostedSourcesUsed = ReadCount(usage, "num_sources_used")
        };
    }

    /// Every known xAI counter maps to a typed kind. Unknown keys are ignored rather than
    /// stringified into provider taxonomy.
    private static readonly (string Field, LlmHostedToolKind Kind)[] s_hostedToolCounters =
    [
        ("web_search_calls", LlmHostedToolKind.WebSearch),
        ("x_search_calls", LlmHostedToolKind.SocialSearch),
        ("code_interpreter_calls", LlmHostedToolKind.CodeExecution),
        ("mcp_calls", LlmHostedToolKind.RemoteMcp),
        ("image_generation_calls", LlmHostedToolKind.ImageGeneration)
    ];

    /// <summary>
    /// Negative counts, fractions and values beyond Int32 all read as absent.
    /// </summary>
    private static int? ReadCount(JsonElement usage, string field) =>
        usage.TryGetProperty(field, out var count) && count.ValueKind == JsonValueKind.Number
            && count.TryGetInt32(out var value) && value >= 0
                ? value
                : null;

    /// Reads an exact integral ticks value (1e-10 USD per tick) as a decimal with scale 10. Values
    /// beyond decimal range may drop trailing zeros while scale remains; a fractional or over-scale
    /// guide therefore stays uncertain instead of silently changing cost semantics.
    private static decimal? ReadCost(JsonElement usage)
    {
        // Parsing the raw text as a BigInteger rejects any fraction or exponent form, so only an
        // integral, non-negative tick count produces a cost.
        if (!usage.TryGetProperty("cost_in_usd_ticks", out var ticks) || ticks.ValueKind != JsonValueKind.Number ||
            !BigInteger.TryParse(ticks.GetRawText(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ||
            value.Sign < 0)
        {
            return null;
        }

        byte scale = 10;
        var decimalMax = new BigInteger(decimal.MaxValue);
        // Each division by ten that has a zero remainder lowers the scale by one and keeps the
        // same value, so a tick count above decimal.MaxValue can still fit when it ends in zeros.
        while (value > decimalMax && scale > 0)
        {
            var quotient = BigInteger.DivRem(value, 10, out var remainder);
            if (!remainder.IsZero)
                return null; // Preserve scale exactly or leave cost uncertain.
            value = quotient;
            scale--;
        }

        // At scale zero the value is a whole number of dollars that still exceeds decimal range,
        // so the cost is left empty.
        if (value > decimalMax)
            return null;

        // Only the low 96 bits are reused, so the integer becomes the mantissa with the chosen
        // scale; for example 1234567890 ticks at scale 10 gives 0.1234567890 USD.
        var bits = decimal.GetBits((decimal)value);
        return new decimal(bits[0], bits[1], bits[2], false, scale);
    }
}
