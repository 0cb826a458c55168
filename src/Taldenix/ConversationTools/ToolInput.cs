/*
 * Validates and extracts named fields from a JSON argument object, turning absent, blank or
 * malformed values into ArgumentException messages that name the field. Optional readers treat
 * only absence as null, and a present field is still validated fully.
 */
using System.Text.Json;

namespace Taldenix.ConversationTools;

/// <summary>
/// Reads typed fields from an opaque plugin argument object.
/// </summary>
internal readonly struct ToolInput(JsonElement value)
{
    public string Text(string name, bool required = true)
    {
        if (!value.TryGetProperty(name, out var property))
        {
            // A missing optional field yields an empty string, but a present one that is blank
            // still throws below.
            if (!required)
                return string.Empty;
            throw new ArgumentException($"'{name}' is required.");
        }

        var text = property.GetString();
        if (!string.IsNullOrWhiteSpace(text))
            return text;
        throw new ArgumentException($"'{name}' must be a nonempty string.");
    }

    /// <summary>
    /// Only absence returns null; a present blank or null value still throws through Text.
    /// </summary>
    public string? OptionalText(string name) =>
        value.TryGetProperty(name, out _) ? Text(name) : null;

    public Guid Id(string name)
    {
        // Parsing goes through Text, so absence or blank text throws Text's message before the
        // GUID check.
        if (Guid.TryParse(Text(name), out var id) && id != Guid.Empty)
            return id;
        throw new ArgumentException($"'{name}' must be a nonempty GUID.");
    }

    public Guid? OptionalId(string name) =>
        value.TryGetProperty(name, out _) ? Id(name) : null;

    public bool Flag(string name) =>
        value.TryGetProperty(name, out var property) && property.GetBoolean();

    public long? Number(string name)
    {
        if (!value.TryGetProperty(name, out var property))
            return null;
        // A number with a fraction, such as 2.5, fails TryGetInt64 and throws.
        if (property.TryGetInt64(out var number))
            return number;
        throw new ArgumentException($"'{name}' must be an integer.");
    }

    public JsonElement? Object(string name) =>
        value.TryGetProperty(name, out var property) ? property : null;

    public IReadOnlyList<string> Texts(string name)
    {
        if (!value.TryGetProperty(name, out var property))
            return Array.Empty<string>();

        var texts = property.EnumerateArray()
            .Select(static item => item.GetString())
            .ToArray();
        // One null or whitespace element, as in ["a", " "], rejects the whole array.
        if (texts.All(static item => !string.IsNullOrWhiteSpace(item)))
            return texts!;
        throw new ArgumentException($"'{name}' must be an array of strings.");
    }
}
