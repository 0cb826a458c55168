using Taldenix.Inference.Common.Attachments;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Caller-owned boundary value that constructs a provider turn.
/// </summary>
/// <param name="Input">
/// The new turn submitted by the caller. Ownership remains inside <paramref name="Context"/>,
/// and no separate references are projected from it.
/// </param>
/// <param name="Context">The caller's coherent counterpart transcript and optional provider state.</param>
/// <param name="Capabilities">The capabilities the caller is prepared to resolve for this request.</param>
/// <param name="Cancellation">Caller cancellation and deadline authority for the requested turn.</param>
/// <param name="CreatedUnixTimeMilliseconds">The client-observed submission time supplied by the caller or host.</param>
/// <param name="Scope">The provider, credential, continuation, and accounting identity.</param>
public sealed record LlmAgentTurnRequest(
    LlmChatMessage Input,
    LlmAgentContext Context,
    LlmAgentCapabilities Capabilities,
    LlmInferenceCancellation Cancellation,
    long CreatedUnixTimeMilliseconds,
    ConnectContinuationScopeIdentity Scope)
    : LlmInferenceRequest(
        Context.Messages,
        // Context retains provider state even though this DTO has no public field for it.
        // Resuming has no continuation identifier yet; its caller echo carries the value.
        PreviousResponseId: null,
        Capabilities,
        Cancellation,
        CreatedUnixTimeMilliseconds);
