using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Invocation-scoped capability datum for one agent turn.
/// </summary>
public partial record LlmAgentCapabilities
{
    /// <summary>
    /// Assigned callback lineage that reconstructs exact authority after continuation.
    /// A turn without it has no client tools, threads, or shell callback.
    /// </summary>
    public LlmAgentCallbackScope? CallbackScope { get; init; }
}
