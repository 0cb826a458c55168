using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Decision;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Decision;

/// <summary>A local decision-model engine instance: answers questions about a state and measures their input.</summary>
public interface ITensorDecisionInference : ITensorModelInstance
{
    InferenceImplementationDescriptor Descriptor { get; }

    Task<DecisionCapabilities> GetCapabilitiesAsync(string? modelId = null, CancellationToken cancellationToken = default);

    Task<DecisionInferenceResult> DecideAsync(DecisionInferenceRequest request, CancellationToken cancellationToken = default);

    Task<DecisionInputMeasurement> MeasureAsync(DecisionInferenceRequest request, CancellationToken cancellationToken = default);
}
