/*
 * Extends the Responses hosted-tool observer so xAI search items count as social searches.
 * Custom_tool_call searches get their own identity and input handling, and other items fall
 * through to the base behaviour.
 */
namespace Taldenix.Inference.Connect.LLM.Providers;

using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using System.Text.Json;

/// <summary>
/// A custom_tool_call is a search when its call_id starts with xs_ or its name is one of the four
/// x_ search names, and it keeps that name. Its call_id is optional. A present input that is not a
/// JSON string throws the malformed exception, and TryReadItem returns false for every other item.
/// </summary>
internal sealed class XaiHostedToolsObserver(Func<Exception> malformed) : ResponsesHostedToolsObserver(malformed)
{ protected override (LlmHostedToolKind, string?)? Identify(JsonElement item) { var type = LlmJson.GetString(item, "type"); if (type == "x_search_call") return (LlmHostedToolKind.SocialSearch, "x_search"); if (type == "custom_tool_call" && (LlmJson.GetString(item, "call_id")?.StartsWith("xs_", StringComparison.Ordinal) ?? false) || type == "custom_tool_call" && LlmJson.GetString(item, "name") is "x_keyword_search" or "x_semantic_search" or "x_user_search" or "x_thread_fetch") return (LlmHostedToolKind.SocialSearch, RequiredString(item, "name")); return base.Identify(item); } protected override string? CallIdentity(JsonElement item, LlmHostedToolKind kind) => IsCustomSearch(item, kind) ? OptionalString(item, "call_id") : base.CallIdentity(item, kind); protected override bool TryReadItem(JsonElement item, LlmHostedToolKind kind, out JsonElement? input, out LlmHostedToolOutput output) { output = default!; if (!IsCustomSearch(item, kind)) { input = default; return false; } input = OptionalValue(item, "input"); if (input is JsonElement value && value.ValueKind != JsonValueKind.String) throw Malformed(); return true; } private static bool IsCustomSearch(JsonElement item, LlmHostedToolKind kind) => kind == LlmHostedToolKind.SocialSearch && LlmJson.GetString(item, "type") == "custom_tool_call"; }
