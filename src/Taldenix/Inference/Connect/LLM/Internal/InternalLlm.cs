namespace Taldenix.Inference.Connect.LLM.Internal;

using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;
using System.Collections.Generic;

/// <summary>
/// Flags enum so values combine bitwise; None must stay zero and new members need distinct powers
/// of two.
/// </summary>
[Flags]
internal enum LlmRefusedSettings
{
    None = 0,
    Temperature = 1,
    Reasoning = 2
}

internal enum LlmStepRetryKind
{
    Transient,
    StreamInterrupted,
    RateLimited,
    Unauthorized,
    IdleTimeout,
    RepetitionLoop
}

/// <summary>
/// Decide maps an exception and its step context to a retry decision.
/// </summary>
internal interface ILlmStepRetryPolicy
{
    LlmStepRetry Decide(Exception error, LlmStepRetryContext context);
}

/// <summary>
/// Marks a client whose credential may be renewed after the endpoint answers 401: its retry policy
/// retries an unauthorized step, and each retried step resolves the connection (and its credential) again.
/// </summary>
internal interface ILlmUnauthorizedRenewal;

internal interface ILlmCredentialAdmissionPolicy
{
    void ValidateCredential(LlmConnection connection);
}

internal interface IStreamingCredentialRefreshPolicy
{
    bool RequiresFreshOAuthCredentialForStreaming(LlmConnection connection);
}

internal interface ILlmProviderCompaction
{
    bool CompactsProviderSide(
        LlmConnection connection,
        string modelId);

    Task<LlmAgentContext> CompactAsync(
        LlmConnection connection,
        LlmChatRequest request,
        CancellationToken cancellationToken);
}

internal interface ILlmTextTokenizerClient
{
    Task<LlmTokenization> TokenizeAsync(
        LlmConnection connection,
        string modelId,
        string text,
        CancellationToken cancellationToken = default);
}

internal interface ILlmResourcePreparationClient
{
    bool CanPrepareResources { get; }
}

internal interface ILlmSessionHostedTools
{
    IReadOnlyList<LlmHostedTool> SessionHostedTools { get; }
}
