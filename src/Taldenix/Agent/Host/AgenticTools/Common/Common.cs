using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// Shared, conservative decoding and semantics for the file, search, evidence, and media
/// tool families. These rules are deliberately side-effect free; tool-specific code supplies
/// the permission decision and performs the bounded host operation afterwards.
/// </summary>
public static class ToolInputRules
{
    public static ToolDiagnostic? RejectNul(JsonElement input)
    {
        try
        {
            var nulField = FindNul(input, "request");
            return nulField == null ? null
                : ToolErrors.InvalidInput(nulField, "must not contain NUL characters");
        }
        catch (InvalidOperationException)
        {
            // GetString throws InvalidOperationException when a string cannot be transcoded, such
            // as an unpaired surrogate escape, so such input is reported as invalid text rather
            // than escaping as an exception.
            return ToolErrors.InvalidInput("request", "must hold valid Unicode text");
        }
    }

    public static ToolDiagnostic? OptionalTime(
        JsonElement input, string name, out DateTimeOffset? value)
    {
        value = null;
        // An absent property is not an error and leaves value null, but a present JSON null fails
        // the string check below.
        if (!input.TryGetProperty(name, out var raw)) return null;
        // AssumeUniversal reads a time without an offset as UTC, so "2026-10-06T12:00" equals
        // "2026-10-06T12:00Z".
        if (raw.ValueKind != JsonValueKind.String ||
            !DateTimeOffset.TryParse(raw.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return ToolErrors.InvalidInput(name, "must be an ISO 8601 time such as 2026-10-06T12:00:00Z");
        }
        // value is set only on success, so callers see null whenever a diagnostic is returned.
        value = parsed;
        return null;
    }

    /// <summary>
    /// Property names holding NUL report the enclosing field; top-level names drop the "request."
    /// prefix, so {"a":["x","y\0"]} reports "a[1]".
    /// </summary>
    private static string? FindNul(JsonElement element, string field) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString()!.Contains('\0', StringComparison.Ordinal)
            ? field : null,
        JsonValueKind.Array => element.EnumerateArray()
            .Select((v, i) => FindNul(v, $"{field}[{i}]"))
            .FirstOrDefault(found => found != null),
        JsonValueKind.Object => element.EnumerateObject()
            .Select(p => p.Name.Contains('\0', StringComparison.Ordinal) ? field
                : FindNul(p.Value, field == "request" ? p.Name : $"{field}.{p.Name}"))
            .FirstOrDefault(found => found != null),
        _ => null
    };
}

/// <summary>
/// Bounded batch semantics shared by file reads/listings and search operations.
/// Media and other singular operations have their own specific limits and may not use
/// this allowance. Both numbers below are public because planners can choose chunks
/// before calling repeatedly.
/// </summary>
public static class BatchLimits
{
    public const int MaxTargets = 64;
    public const int MaxInputBytes = 1024 * 1024; // 1 MiB

    public static ToolDiagnostic? CheckSize(JsonElement input)
    {
        var bytes = Encoding.UTF8.GetByteCount(input.GetRawText());
        return bytes <= MaxInputBytes
            ? null
            : ToolErrors.TooLarge("The request", ByteSize.Format(MaxInputBytes) + " tool input");
    }

    /// <summary>
    /// Reject duplicate canonical targets before per-item permission or side effects.
    /// Two spellings are the same target only when they canonicalize identically;
    /// callers therefore pass canonical addresses, not raw planner text.
    /// </summary>
    public static ToolDiagnostic? RejectDuplicates(string targetsField, IEnumerable<string> canonicalPaths)
    {
        ArgumentException.ThrowIfNullOrEmpty(targetsField);
        ArgumentNullException.ThrowIfNull(canonicalPaths);

        // Ordinal comparison treats paths differing only in case as distinct targets. Only the
        // first repeated path is named.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in canonicalPaths) if (!seen.Add(path))
            return ToolErrors.InvalidInput(targetsField, $"names {path} more than once");
        return null;
    }
}

public sealed record ToolEvidence(
    EvidenceKind Kind,
    string Id,
    bool Available,
    string? Reason = null);

public sealed record ToolImplementation(string PluginId, Guid GenerationId);

/// <summary>
/// Canonical tool diagnostic. Code and status are stable API values; message and
/// recovery are model-visible text and localizable.
/// </summary>
public sealed record ToolDiagnostic(string Code, ToolStatus Status, ToolText Message, ToolText Recovery);

/// <summary>
/// One item's canonical outcome inside a bounded batch. Item failures remain
/// structured diagnostics even when the enclosing call is successful.
/// </summary>
public sealed class ToolResultItem
{
    internal ToolResultItem(string target)
    {
        Target = target;
    }

    public string Target { get; }
    public JsonObject Data { get; } = [];
    public ToolStatus? Status { get; set; }
    public ToolDiagnostic? Diagnostic { get; set; }
    public string? Summary { get; set; }
    /// <summary>
    /// An explicit Status overrides the diagnostic's status. With neither set, the item counts as
    /// succeeded.
    /// </summary>
    internal ToolStatus Outcome => Status ?? Diagnostic?.Status ?? ToolStatus.Succeeded;
}
