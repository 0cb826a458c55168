/*
 * Reads a provider field under its snake_case name, falling back to camelCase. A non-object item,
 * a missing field or a JSON null all count as absent, and snake_case wins when both names are
 * present.
 */
using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>Owns Grok's documented snake/camel spelling variants for provider fields.</summary>
internal static class XaiFields {
    internal static bool TryGet(JsonElement item, string snake, string camel, out JsonElement value) {
        value = default;
        return item.ValueKind is JsonValueKind.Object && (item.TryGetProperty(snake, out value) || item.TryGetProperty(camel, out value))
            && value.ValueKind != JsonValueKind.Null;
    }
}
