using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Taldenix.Inference.Common.Decision;
using Taldenix.Inference.Common.Embedding;
using Taldenix.Inference.Common.Image;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Common;

/// <summary>
/// Typed JSON metadata for the inference wire contracts. Every property reads from the one frozen
/// set of inference options (camelCase names, kebab-case enums, credentials dropped), so engines,
/// the host and the connect layer write the same shapes.
/// </summary>
public static class InferenceJson
{
    /// <summary>The shared, frozen inference options.</summary>
    public static JsonSerializerOptions Options => Taldenix.Agent.Sdk.Inference.InferenceJson.Options;

    /// <summary>Applies the inference wire conventions to options that are not yet in use.</summary>
    public static void Configure(JsonSerializerOptions options) => Taldenix.Agent.Sdk.Inference.InferenceJson.Configure(options);

    public static JsonTypeInfo<LlmInferenceRequest> LlmRequest => Info<LlmInferenceRequest>();
    public static JsonTypeInfo<LlmInferenceResult> LlmResult => Info<LlmInferenceResult>();
    public static JsonTypeInfo<LlmCapabilities> LlmCapabilities => Info<LlmCapabilities>();
    public static JsonTypeInfo<DecisionInferenceRequest> DecisionRequest => Info<DecisionInferenceRequest>();
    public static JsonTypeInfo<DecisionInferenceResult> DecisionResult => Info<DecisionInferenceResult>();
    public static JsonTypeInfo<DecisionCapabilities> DecisionCapabilities => Info<DecisionCapabilities>();
    public static JsonTypeInfo<ImageGenerationRequest> ImageRequest => Info<ImageGenerationRequest>();
    public static JsonTypeInfo<ImageGenerationProgress> ImageProgress => Info<ImageGenerationProgress>();
    public static JsonTypeInfo<ImageGenerationResult> ImageResult => Info<ImageGenerationResult>();
    public static JsonTypeInfo<ImageCapabilities> ImageCapabilities => Info<ImageCapabilities>();
    public static JsonTypeInfo<EmbeddingRequest> EmbeddingRequest => Info<EmbeddingRequest>();
    public static JsonTypeInfo<EmbeddingResult> EmbeddingResult => Info<EmbeddingResult>();
    public static JsonTypeInfo<EmbeddingCapabilities> EmbeddingCapabilities => Info<EmbeddingCapabilities>();
    public static JsonTypeInfo<EmbeddingOverLimitInput[]> EmbeddingOverLimitInputs => Info<EmbeddingOverLimitInput[]>();
    public static JsonTypeInfo<InferenceResourceReference> InferenceResourceReference => Info<InferenceResourceReference>();
    public static JsonTypeInfo<LlmHostedImageOutput> LlmHostedImageOutput => Info<LlmHostedImageOutput>();

    // Stream events, one per kind the engine wire carries.
    public static JsonTypeInfo<LlmTextDeltaEvent> TextDelta => Info<LlmTextDeltaEvent>();
    public static JsonTypeInfo<LlmReasoningDeltaEvent> ReasoningDelta => Info<LlmReasoningDeltaEvent>();
    public static JsonTypeInfo<LlmRefusalDeltaEvent> RefusalDelta => Info<LlmRefusalDeltaEvent>();
    public static JsonTypeInfo<LlmActivityEvent> Activity => Info<LlmActivityEvent>();
    public static JsonTypeInfo<LlmToolCallStartedEvent> ToolCallStarted => Info<LlmToolCallStartedEvent>();
    public static JsonTypeInfo<LlmToolCallArgumentsDeltaEvent> ToolCallArgumentsDelta => Info<LlmToolCallArgumentsDeltaEvent>();
    public static JsonTypeInfo<LlmToolCallCompletedEvent> ToolCallCompleted => Info<LlmToolCallCompletedEvent>();
    public static JsonTypeInfo<LlmStructuredOutputSnapshotEvent> StructuredOutputSnapshot => Info<LlmStructuredOutputSnapshotEvent>();
    public static JsonTypeInfo<LlmUsageDeltaEvent> UsageDelta => Info<LlmUsageDeltaEvent>();
    public static JsonTypeInfo<LlmCitationEvent> LlmCitationEvent => Info<LlmCitationEvent>();
    public static JsonTypeInfo<LlmHostedToolCallStartedEvent> LlmHostedToolCallStartedEvent => Info<LlmHostedToolCallStartedEvent>();
    public static JsonTypeInfo<LlmHostedToolCallProgressEvent> LlmHostedToolCallProgressEvent => Info<LlmHostedToolCallProgressEvent>();
    public static JsonTypeInfo<LlmHostedToolCallCompletedEvent> LlmHostedToolCallCompletedEvent => Info<LlmHostedToolCallCompletedEvent>();
    public static JsonTypeInfo<LlmShellCallEvent> LlmShellCallEvent => Info<LlmShellCallEvent>();

    // The options cache each type's metadata, so repeated reads return the same instance.
    private static JsonTypeInfo<T> Info<T>() => (JsonTypeInfo<T>)Options.GetTypeInfo(typeof(T));
}
