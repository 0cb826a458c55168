/*
 * Requests the provider's repetition checks through two request headers and reads its verdict back
 * from a doom_loop_check object. Reminder holds fixed reminder text.
 */
namespace Taldenix.Inference.Connect.LLM.Providers;

using Taldenix.Inference.Connect.LLM.Internal;
using System.Globalization;
using System.Text.Json;

internal static class XaiRepetitionCheck
{
    internal const string Reminder = "<system_reminder>Your messages have been flagged as looping. Your response has been flagged as repeating the same text pattern. Avoid excessive repetition. If you are having trouble ask the user for guidance.</system_reminder>";
    internal static void Apply(HttpRequestMessage message) { message.Headers.TryAddWithoutValidation("x-grok-doom-loop-check", "1024"); message.Headers.TryAddWithoutValidation("x-grok-exact-repetition-check", "64"); }
    /// <summary>
    /// True only for a string trigger of the form tail_repetition:N@thinking, where N is plain
    /// digits with no sign or spaces and at most 64, the number Apply sends in the exact-repetition
    /// header. For example, tail_repetition:40@thinking passes, while tail_repetition:100@thinking
    /// and tail_repetition:40@output do not.
    /// </summary>
    internal static bool IsConfident(JsonElement holder)
    { if (LlmJson.GetObject(holder, "doom_loop_check") is not { } doom || !doom.TryGetProperty("triggers", out var triggers) || triggers.ValueKind != JsonValueKind.Array) return false; const string prefix = "tail_repetition:"; const string suffix = "@thinking"; foreach (var trigger in triggers.EnumerateArray()) { if (trigger.ValueKind != JsonValueKind.String) continue; var value = trigger.GetString()!; if (value.StartsWith(prefix, StringComparison.Ordinal) && value.EndsWith(suffix, StringComparison.Ordinal) && int.TryParse(value.AsSpan(prefix.Length, value.Length - prefix.Length - suffix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var repeated) && repeated <= 64) return true; } return false; }
}
