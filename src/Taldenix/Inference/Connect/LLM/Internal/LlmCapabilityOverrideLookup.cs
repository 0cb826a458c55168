using Taldenix.Inference.Common;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class LlmCapabilityOverrideLookup
{
    /// <summary>
    /// The provider defaults narrowed by the connection's overrides, then by the overrides for
    /// this model; usage deltas stay unsupported when the client cannot stream them.
    /// </summary>
    internal static LlmProviderCapabilities Apply(
        LlmProviderCapabilities defaults, LlmConnection connection, string? modelId, bool offersUsageDeltas)
    {
        var capabilities = defaults.Apply(connection.CapabilityOverrides);
        if (modelId is not null && connection.ModelCapabilityOverrides.TryGetValue(modelId, out var model))
            capabilities = capabilities.Apply(model);
        return offersUsageDeltas ? capabilities : capabilities with { SupportsUsageDeltas = InferenceSupport.Unsupported };
    }

    /// <summary>
    /// Whether the connection's overrides, or those for this model, set the selected capability;
    /// a provider then leaves that capability as the overrides made it.
    /// </summary>
    internal static bool Overrides(LlmConnection connection, string? modelId, Func<LlmCapabilityOverrides, object?> selector)
        => selector(connection.CapabilityOverrides) is not null
           || modelId is not null && connection.ModelCapabilityOverrides.TryGetValue(modelId, out var model) && selector(model) is not null;
}
