/*
 * Turns the CLI's initialization JSON into a read-only model list, taking token limits from a
 * matching discovered model or else from ClaudeModelLimits, then appending discovered models the
 * catalog did not list.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>Projects the local Claude CLI model catalog into provider models.</summary>
internal static class ClaudeCliModelCatalog
{
    internal static ReadOnlyCollection<LlmModel> Project(JsonElement initialization, IReadOnlyList<LlmModel>? discovered = null)
    {
        // Any malformed root or entry aborts the whole projection instead of skipping entries.
        if (initialization.ValueKind != JsonValueKind.Object
            || !initialization.TryGetProperty("models", out var models) || models.ValueKind != JsonValueKind.Array)
            throw ProtocolFailure();
        var result = new List<LlmModel>();
        foreach (var item in models.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("value", out var value) || value.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(value.GetString()) || !item.TryGetProperty("displayName", out var displayName) || displayName.ValueKind != JsonValueKind.String)
                throw ProtocolFailure();
            // Lookups key on resolvedModel when it is a non-blank string, else on value.
            var resolved = item.TryGetProperty("resolvedModel", out var resolvedProperty)
                && resolvedProperty.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(resolvedProperty.GetString())
                ? resolvedProperty.GetString()! : value.GetString()!;
            // A discovered match on the resolved id beats one on value; its non-null limits
            // override the static table.
            var exact = discovered?.FirstOrDefault(item => item.Id == resolved) ?? discovered?.FirstOrDefault(item => item.Id == value.GetString());
            var limits = ClaudeModelLimits.Get(resolved);
            result.Add(new LlmModel(value.GetString()!, displayName.GetString()!, null) { CatalogEntry = item.Clone(), MaxContextTokens = exact?.MaxContextTokens ?? limits.ContextTokens, MaxOutputTokens = exact?.MaxOutputTokens ?? limits.OutputTokens });
        }
        // Catalog entries come first in order; a discovered model is appended when no entry's
        // value equals its id, even if it matched a resolved id.
        var merged = result.Concat(discovered?.Where(item => result.All(model => model.Id != item.Id)) ?? Array.Empty<LlmModel>()).ToArray();
        return Array.AsReadOnly(merged);
    }

    private static LlmProviderException ProtocolFailure() => new("Claude CLI returned invalid model initialization.", LlmTransport.AnthropicClaudeCli, null, "claude_cli_model_initialization_failed");
}
