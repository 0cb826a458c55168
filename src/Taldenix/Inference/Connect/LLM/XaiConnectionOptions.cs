using Taldenix.Inference.Common.LLM;
using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// xAI connection configuration supplied to each LlmConnect operation.
/// </summary>
public sealed record XaiConnectionOptions
{
    /// <summary>Gets the xAI endpoint region.</summary>
    public XaiRegion Region { get; init; }

    /// <summary>Gets the xAI inference service tier.</summary>
    public XaiServiceTier ServiceTier { get; init; }

    /// <summary>
    /// Resolves the configured endpoint.
    /// </summary>
    /// <returns>The xAI endpoint URI string.</returns>
    public string GetEndpoint() => Region switch
    {
        XaiRegion.Global => "https://api.x.ai/v1",
        XaiRegion.UnitedStates => "https://us.api.x.ai/v1",
        _ => throw new ArgumentOutOfRangeException(nameof(Region), "Select an xAI region.")
    };
}
