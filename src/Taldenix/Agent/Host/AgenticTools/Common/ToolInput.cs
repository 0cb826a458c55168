using System.Text.Json;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// One input field read by type. An absent field is not Present and has no Diagnostic; a field of
/// the wrong type has a Diagnostic and no Value.
/// </summary>
public readonly record struct ToolInputField<T>(T? Value, bool Present, ToolDiagnostic? Diagnostic);

/// <summary>Reads optional typed fields of a tool's JSON input, reporting a wrong type as invalid input.</summary>
public static class ToolInput
{
    public static ToolInputField<IReadOnlyList<T>> Array<T>(JsonElement input, string name, Func<JsonElement, T> item)
    {
        if (!TryGet(input, name, out var value)) return default;
        try
        {
            return value.ValueKind == JsonValueKind.Array
                ? new([.. value.EnumerateArray().Select(item)], true, null)
                : new(null, true, ToolErrors.InvalidInput(name, "must be an array"));
        }
        catch (InvalidOperationException)
        {
            return new(null, true, ToolErrors.InvalidInput(name, "holds an item of the wrong type"));
        }
    }

    public static ToolInputField<string> String(JsonElement input, string name) =>
        !TryGet(input, name, out var value) ? default
        : value.ValueKind == JsonValueKind.String ? new(value.GetString(), true, null)
        : new(null, true, ToolErrors.InvalidInput(name, "must be a string"));

    /// <summary>An absent field reads as the fallback.</summary>
    public static ToolInputField<int?> Int(JsonElement input, string name, int fallback) =>
        !TryGet(input, name, out var value) ? new(fallback, false, null)
        : value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? new(number, true, null)
        : new(null, true, ToolErrors.InvalidInput(name, "must be a whole number"));

    private static bool TryGet(JsonElement input, string name, out JsonElement value)
    {
        value = default;
        return input.ValueKind == JsonValueKind.Object && input.TryGetProperty(name, out value);
    }
}
