using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// The Responses client of the "openai-api-key" provider: streams <c>/responses</c> from the
/// connection's endpoint with the API key as bearer token. Per-model facts (reasoning levels,
/// sampling, service tiers, context limits) come from <see cref="OpenAiModelProfiles"/>; replay of
/// continuation state follows <see cref="OpenAiApiReplay"/>, and error envelopes are read by
/// <see cref="OpenAiApiErrors"/>.
/// </summary>
internal sealed class OpenAiResponsesLlmClient(HttpClient http) : ResponsesLlmClientBase(http), ILlmCatalogCapabilities
{
    public override LlmTransport Transport => LlmTransport.OpenAiResponses;

    public override LlmProviderDefinition ProviderDefinition => OpenAiApiDefinition.Value;

    public override ILlmContinuationCodec ContinuationCodec => OpenAiApiReplay.Codec;

    protected override ProviderErrorReading ErrorReading => OpenAiApiErrors.Reading;

    protected override LlmProviderCapabilities DefaultCapabilities { get; } = new()
    {
        SupportsStreaming = InferenceSupport.Supported,
        SupportsStreamingUsage = InferenceSupport.Supported,
        SupportsModelListing = InferenceSupport.Supported,
        SupportsReasoningText = InferenceSupport.Supported,
        SupportsJsonSchema = InferenceSupport.Supported,
        SupportsJsonObject = InferenceSupport.Supported,
        SupportsTopK = InferenceSupport.Unsupported,
        SupportsSeed = InferenceSupport.Unsupported,
        SupportsPresencePenalty = InferenceSupport.Unsupported,
        SupportsFrequencyPenalty = InferenceSupport.Unsupported,
        MaxStopSequences = 0,
        SupportsToolUse = InferenceSupport.Supported,
        SupportsPromptImages = InferenceSupport.Supported,
        // What the Responses base carries in a tool result (images and documents, resources as text).
        RichContentSupported = RichContentRoutes.Responses,
        // The hosted tools the Responses base writes into a request.
        HostedTools = new HashSet<LlmHostedToolKind> { LlmHostedToolKind.ImageGeneration, LlmHostedToolKind.WebSearch, LlmHostedToolKind.CodeExecution, LlmHostedToolKind.DocumentSearch, LlmHostedToolKind.RemoteMcp },
    };

    /// <summary>
    /// The model's profile fills in reasoning levels, service tiers, sampling and prompt-cache
    /// hints; the connection's overrides are applied over it, so they still win.
    /// </summary>
    public override LlmProviderCapabilities GetCapabilities(LlmConnection connection, string? modelId = null)
    {
        EnsureTransport(connection);
        var profile = OpenAiModelProfiles.Get(modelId ?? string.Empty);
        var sampling = profile.AllowsSampling ? InferenceSupport.Supported : InferenceSupport.Unsupported;
        var defaults = DefaultCapabilities with
        {
            ReasoningLevels = profile.ReasoningLevels,
            ServiceTiers = profile.ServiceTiers ?? DefaultCapabilities.ServiceTiers,
            SupportsTemperature = sampling,
            SupportsTopP = sampling,
            PromptCache = DefaultCapabilities.PromptCache with { AcceptsHints = profile.SupportsPromptCacheOptions },
        };
        return LlmCapabilityOverrideLookup.Apply(defaults, connection, modelId, OffersUsageDeltas);
    }

    protected override bool ReasonsByDefault(LlmConnection connection, string modelId) =>
        OpenAiModelProfiles.Get(modelId).IsReasoning;

    /// <summary>A listed model the endpoint gives no limits for takes them from its profile.</summary>
    public override async Task<IReadOnlyList<LlmModel>> ListModelsAsync(LlmConnection connection, CancellationToken cancellationToken = default)
    {
        var models = await base.ListModelsAsync(connection, cancellationToken).ConfigureAwait(false);
        return [.. models.Select(model => OpenAiModelProfiles.Get(model.Id) is { Verified: true } profile
            ? model with
            {
                MaxContextTokens = model.MaxContextTokens ?? profile.ContextWindow,
                MaxOutputTokens = model.MaxOutputTokens ?? profile.MaxOutputTokens
            }
            : model)];
    }
}
