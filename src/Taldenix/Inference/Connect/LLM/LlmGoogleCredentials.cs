using Taldenix.Inference.Common.LLM;
using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Google service-account credentials supplied transiently to an LlmConnect operation.
/// </summary>
public sealed record LlmGoogleCredentials
{
    /// <summary>Gets the UTF-8 service-account key JSON.</summary>
    public required string ServiceAccountJson { get; init; }

    /// <summary>Hides the service-account key from string conversion.</summary>
    public override string ToString() => nameof(LlmGoogleCredentials) + " { protected }";
}
