/*
 * Declares the decision contract: callers read a model's capabilities, then send one request to
 * DecideAsync and get per-question answers with usage and provenance.
 */
namespace Taldenix.Inference.Common.Decision;

/// <summary>Performs structured evaluation of one bounded decision state.</summary>
public interface IDecisionInference
{
    InferenceImplementationDescriptor Descriptor { get; }

    Task<DecisionCapabilities> GetCapabilitiesAsync(
        string? modelId = null,
        CancellationToken cancellationToken = default);

    Task<DecisionInferenceResult> DecideAsync(
        DecisionInferenceRequest request,
        CancellationToken cancellationToken = default);
}
