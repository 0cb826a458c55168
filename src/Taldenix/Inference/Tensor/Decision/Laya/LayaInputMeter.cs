/*
 * Estimates a decision request's token use from the tokenizer and agent configuration alone,
 * without loading the model. LoadAsync builds the meter from two file paths and turns load
 * failures into inference failure codes. MeasureAsync applies the same request validation as
 * inference, then counts state tokens once and records the state budget the sequence builder
 * leaves for each question.
 */
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Decision;

namespace Taldenix.Inference.Tensor.Decision.Laya;

/// <summary>
/// Exposes Laya's tokenizer and state-premise calibration as deterministic question-set
/// input-only planning. It never opens, downloads or runs the ONNX model before execution.
/// </summary>
public sealed class LayaInputMeter : IDecisionInputMeasurement {
	private readonly ILayaTokenizer _tokenizer;
	private readonly LayaAgentConfiguration _configuration;
	internal LayaInputMeter(ILayaTokenizer tokenizer, LayaAgentConfiguration configuration) {
		ArgumentNullException.ThrowIfNull(tokenizer);
		ArgumentNullException.ThrowIfNull(configuration);
		_tokenizer = tokenizer;
		_configuration = configuration;
	}
	/// <summary>
	/// The null checks run before the try, so they surface as ArgumentNullException. A missing file
	/// maps to ModelUnavailable, JSON or InvalidDataException errors map to ModelCorrupt, and any
	/// other exception propagates unchanged.
	/// </summary>
	public static async Task<LayaInputMeter> LoadAsync(string tokenizer, string agentConfiguration, CancellationToken cancellationToken = default) {
		ArgumentNullException.ThrowIfNull(tokenizer);
		ArgumentNullException.ThrowIfNull(agentConfiguration);
		try {
			var loadedTokenizer = await LayaTokenizer.CreateAsync(tokenizer, cancellationToken).ConfigureAwait(false);
			var configuration = await LayaAgentConfiguration.LoadAsync(agentConfiguration, cancellationToken).ConfigureAwait(false);
			return new(loadedTokenizer, configuration);
		} catch(FileNotFoundException exception) {
			throw new InferenceException(InferenceFailureCode.ModelUnavailable, exception.Message, exception);
		} catch(Exception exception) when(exception is System.Text.Json.JsonException or InvalidDataException) {
			throw new InferenceException(InferenceFailureCode.ModelCorrupt, "The Laya tokenizer or agent configuration is malformed.", exception);
		}
	}
	/// <summary>
	/// The method is not async, so validation errors are thrown directly to the caller and are not
	/// placed on a faulted task.
	/// </summary>
	public Task<DecisionInputMeasurement> MeasureAsync(DecisionInferenceRequest request, CancellationToken cancellationToken = default) {
		ArgumentNullException.ThrowIfNull(request);
		LayaDecisionInference.ValidateRequest(request);
		return Task.FromResult(Measure(request, cancellationToken));
	}
	internal DecisionInputMeasurement Measure(DecisionInferenceRequest request, CancellationToken cancellationToken) {
		// Measure exactly the frames RunAsync later builds, using its truncation and
		// reservation rules. Tokenization alone under-estimates for generous budgets.
		int state = LayaSequenceBuilder.EncodeState(_tokenizer, request.State).Count;
		// Add throws ArgumentException if two questions share an Id, and ordinal comparison keeps
		// Ids that differ only in case apart.
		var budgets = new Dictionary<string, int>(StringComparer.Ordinal);
		foreach(var question in request.Questions) {
			// A cancellation partway through discards the budgets already computed.
			cancellationToken.ThrowIfCancellationRequested();
			var frame = LayaSequenceBuilder.Frame(_tokenizer, question, _configuration.MaximumLength, _configuration.MaximumHeadLength);
			budgets.Add(question.Id, frame.StateBudget);
		}
		return new DecisionInputMeasurement { StateTokens = state, StateTokenBudgets = budgets };
	}
}
