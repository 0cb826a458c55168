/*
 * Estimates a chat request's context for a connection, given descriptors for referenced resources;
 * a null estimate is allowed, and EstimateDiagnostic carries an optional separate string.
 */
namespace Taldenix.Inference.Connect.LLM.Internal;

using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;

internal interface ILlmContextEstimator
{
    ValueTask<ContextEstimate?> EstimateAsync(
        LlmConnection connection,
        LlmChatRequest request,
        IReadOnlyDictionary<InferenceResourceReference, InferenceResourceDescriptor> resources,
        CancellationToken cancellationToken);

    string? EstimateDiagnostic { get; }
}
