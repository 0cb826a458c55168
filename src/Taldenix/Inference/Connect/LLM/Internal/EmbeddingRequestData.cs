/*
 * Takes snapshots of embedding requests and connections so that later changes to the caller's
 * collections do not show through. Each Snapshot first rejects null collection members, then makes
 * a record `with` copy that swaps lists and dictionaries for fresh read-only copies. JSON option
 * values are cloned so they no longer depend on their source document.
 */
using System.Collections.Frozen;

using System.Collections.ObjectModel;

using System.Linq;

using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class EmbeddingRequestData
{
    internal static LlmEmbeddingRequest Snapshot(LlmEmbeddingRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Inputs);
        ArgumentNullException.ThrowIfNull(request.ProviderOptions);
        return request with
        {
            Inputs = Array.AsReadOnly(request.Inputs.ToArray()),
            ProviderOptions = CopyOptions(request.ProviderOptions)
        };
    }
    /// <summary>
    /// Header keys are copied case-insensitively, so two keys that differ only in case make the
    /// Dictionary constructor throw ArgumentException. Model override keys stay ordinal, and each
    /// override value is copied through CopyOverrides.
    /// </summary>
    internal static LlmConnection Snapshot(LlmConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(connection.ProviderOptions);
        ArgumentNullException.ThrowIfNull(connection.AdditionalHeaders);
        ArgumentNullException.ThrowIfNull(connection.ModelCapabilityOverrides);
        return connection with
        {
            ProviderOptions = CopyOptions(connection.ProviderOptions),
            AdditionalHeaders = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(new Dictionary<string, string>(connection.AdditionalHeaders, StringComparer.OrdinalIgnoreCase)),
            CapabilityOverrides = CopyOverrides(connection.CapabilityOverrides),
            ModelCapabilityOverrides = new System.Collections.ObjectModel.ReadOnlyDictionary<string, LlmCapabilityOverrides>(connection.ModelCapabilityOverrides.ToDictionary(pair => pair.Key, pair => CopyOverrides(pair.Value), StringComparer.Ordinal))
        };
    }
    /// <summary>
    /// Null stays null. Only the reasoning level set is replaced, by a frozen copy, and the shallow
    /// `with` copy shares every other member with the original.
    /// </summary>
    private static LlmCapabilityOverrides? CopyOverrides(LlmCapabilityOverrides? value) =>
        value is null ? null : value with { ReasoningLevels = value.ReasoningLevels?.ToFrozenSet() };
    /// <summary>
    /// Keys are ordinal, and each element is cloned so it stays valid after the source JsonDocument
    /// is disposed.
    /// </summary>
    private static ReadOnlyDictionary<string, JsonElement> CopyOptions(IReadOnlyDictionary<string, JsonElement> options) =>
        new(options.ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.Ordinal));
}
