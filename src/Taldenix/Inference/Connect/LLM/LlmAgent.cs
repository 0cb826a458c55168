/*
 * Validates caller-supplied tool-call presentation data as it is assigned. Each init accessor of
 * the presentation record passes its value through a CallerData guard, which throws on bad input
 * and otherwise returns a value to store. Lists are copied into read-only arrays and JSON elements
 * are cloned, so later changes by the caller do not reach the stored record. ToString returns a
 * fixed placeholder instead of the record's contents.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Describes one tool call's editor-neutral presentation.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentToolPresentation
{
    /// <summary>
    /// Gets the provider-scoped tool call identifier.
    /// </summary>
    public required string CallId { get => field; init => field = CallerData.Id(value); }

    /// <summary>
    /// Gets the optional display name.
    /// </summary>
    public string? Name { get => field; init => field = value; }

    /// <summary>
    /// Gets an optional short display title.
    /// </summary>
    public string? Title { get => field; init => field = value; }

    /// <summary>
    /// Gets the optional tool kind.
    /// </summary>
    public string? Kind { get => field; init => field = value; }

    /// <summary>
    /// Gets the optional execution status.
    /// </summary>
    public string? Status { get => field; init => field = value; }

    /// <summary>
    /// Gets the optional raw input data.
    /// </summary>
    public JsonElement? RawInput { get => field; init => field = value?.Clone(); }

    /// <summary>
    /// Gets the optional raw output data.
    /// </summary>
    public JsonElement? RawOutput { get => field; init => field = value?.Clone(); }

    /// <summary>
    /// Gets typed content fragments.
    /// </summary>
    public IReadOnlyList<LlmAgentToolPresentationContent> Content { get => field; init => field = CallerData.List(value); } =
        [];

    /// <summary>
    /// Gets tool locations.
    /// </summary>
    public IReadOnlyList<LlmAgentToolLocation> Locations { get => field; init => field = CallerData.List(value); } = [];

    /// <inheritdoc />
    public override string ToString() => "LlmAgentToolPresentation { <redacted> }";
}

internal static class CallerData
{
    /// <summary>
    /// A null reference throws; any other reference is returned as given.
    /// </summary>
    internal static T Required<T>(T? value) where T : class => value ??
        throw new ArgumentNullException(nameof(value));

    internal static string Id(string? value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return value;
    }

    /// <summary>
    /// Null is accepted as absent, but a present identifier must still be non-blank.
    /// </summary>
    internal static string? OptionalId(string? value) => value is null ? null : Id(value);

    internal static string Path(string? value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // File URLs are rejected before the absolute-path checks so they can never count as
        // rooted.
        if (value.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Caller paths cannot be file URLs.", nameof(value));
        // Drive form needs a letter, a colon and a separator, so "C:\x" passes while the
        // drive-relative "C:x" does not.
        var drive = value.Length >= 3 && char.IsAsciiLetter(value[0]) && value[1] == ':' && value[2] is '\\' or '/';
        // UNC form needs a server name and a share after it: in "\\a\b" the server ends at index 3
        // and index 4 is 'b'; "\\\\b" fails because the server name is empty.
        var unc = value.StartsWith(@"\\", StringComparison.Ordinal) &&
            value.IndexOf('\\', 2) is var serverEnd and > 2 && serverEnd + 1 < value.Length &&
            value[serverEnd + 1] != '\\' && Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile && uri.IsUnc;
        // Leading "/" is accepted on every platform; the platform check cannot accept "\\"
        // prefixes, which the UNC rule alone decides.
        if (!(value.StartsWith("/", StringComparison.Ordinal) || drive || unc ||
            (!value.StartsWith(@"\\", StringComparison.Ordinal) && System.IO.Path.IsPathFullyQualified(value))))
            throw new ArgumentException("Caller paths must be absolute.", nameof(value));
        return value;
    }

    internal static string? OptionalPath(string? value) => value is null ? null : Path(value);

    internal static long? Size(long? value)
    {
        // Null passes through; only negative sizes are rejected.
        if (value is < 0) throw new ArgumentOutOfRangeException(nameof(value));
        return value;
    }

    internal static uint? StartLine(uint? value)
    {
        // Line numbers are one-based, so zero throws while null is allowed.
        if (value == 0) throw new ArgumentOutOfRangeException(nameof(value));
        return value;
    }

    internal static LlmAgentPermissionChoiceKind ChoiceKind(LlmAgentPermissionChoiceKind value)
    {
        // This catches numeric values cast to the enum that match no declared member.
        if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value));
        return value;
    }

    internal static ReadOnlyCollection<T> List<T>(IReadOnlyList<T> value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Copying to an array snapshots the items, so changes the caller makes to its list
        // afterwards do not show in the result.
        var items = value.ToArray();
        if (items.Any(item => item is null)) throw new ArgumentException("Caller data lists cannot contain null entries.", nameof(value));
        return Array.AsReadOnly(items);
    }

    internal static ReadOnlyCollection<LlmAgentPermissionChoice> Choices(IReadOnlyList<LlmAgentPermissionChoice> value)
    {
        var items = List(value);
        // Identifiers are compared by exact ordinal comparison, so "a" and "A" count as different.
        if (items.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() != items.Count)
            throw new ArgumentException("Permission choice IDs must be distinct.", nameof(value));
        return items;
    }

    /// <summary>
    /// Host policies get their WritableRoots re-snapshotted through a copy; provider policies are
    /// returned as given, and any other subtype throws.
    /// </summary>
    internal static LlmAgentRuntimePolicy Policy(LlmAgentRuntimePolicy value) => value switch
    {
        null => null!,
        LlmAgentHostRuntimePolicy host => host with { WritableRoots = List(host.WritableRoots) },
        LlmAgentProviderRuntimePolicy provider => provider,
        _ => throw new ArgumentException("Unsupported runtime policy.", nameof(value))
    };
}
