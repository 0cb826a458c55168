/*
 * Turns an embedding request into unit-length vectors. Validate rejects bad requests and fixes the
 * output dimension. Each input is then tokenized, and a query is first wrapped in the
 * architecture's instruction format. Inputs over the limit are either cut and recorded, or
 * gathered into one error. All token arrays go to the encoder in a single batch. The returned
 * vectors are checked for count and width, and Reduce then keeps the leading dimensions and
 * rescales them to length one.
 */
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Embedding;
using System.Linq;
using TensorSharp.Models.Embeddings;

namespace Taldenix.Inference.Tensor.Embedding;

/// <summary>
/// Holds the result of one request: the reduced vectors in input order, their width, the indexes of
/// inputs that were cut, and the prompt token count the encoder reported.
/// </summary>
internal sealed record EmbeddingRun(
	IReadOnlyList<float[]> Vectors,
	int Dimensions,
	IReadOnlyList<int> TruncatedInputs,
	int InputTokens);

internal static class EmbeddingModelRuntime
{
	/// <summary>Validates and runs one request: tokenizes, applies
	/// the model's query instruction, runs the one encoder call, and reduces each vector to the
	/// requested dimensions with a renormalisation.</summary>
	public static async Task<EmbeddingRun> EmbedAsync(IEmbeddingModel model,
		TensorEmbeddingArchitecture architecture, EmbeddingRequest request, CancellationToken token)
	{
		ArgumentNullException.ThrowIfNull(model);
		ArgumentNullException.ThrowIfNull(architecture);
		ArgumentNullException.ThrowIfNull(request);
		// Validation runs before any tokenizing, so a bad request costs no tokenizer work.
		int dimensions = Validate(model, architecture, request);

		var tokens = new int[request.Inputs.Count][];
		var truncated = new List<int>();
		var overLimit = new List<EmbeddingOverLimitInput>();
		for (int index = 0; index < request.Inputs.Count; index++)
		{
			token.ThrowIfCancellationRequested();
			// The cast holds because Validate has already rejected any input that is not text.
			string text = ((TextEmbeddingInput)request.Inputs[index]).Text;
			if (request.Kind == EmbeddingInputKind.Query)
			{
				text = architecture.FormatQuery(text, request.Instruction);
			}

			// A null here means the tokenizer rejected the full text with an ArgumentException.
			// The text is then tokenized again with the flag set, and its index is reported as
			// truncated or as over the limit, depending on request.Truncate.
			int[]? token_ids = Tokenize(model, text);
			if (token_ids != null)
			{
				tokens[index] = token_ids;
				continue;
			}

			tokens[index] = TokenizeCut(model, text);
			if (request.Truncate)
			{
				truncated.Add(index);
			}
			else
			{
				overLimit.Add(new EmbeddingOverLimitInput(index));
			}
		}

		// All over-limit inputs are gathered before throwing, so the caller learns every offending
		// index from one error.
		if (overLimit.Count > 0)
		{
			throw new EmbeddingInputTooLongException(overLimit.AsReadOnly(), model.MaxTokens);
		}

		EmbeddingBatchResult result = await model.EmbedTokensAsync(tokens, token).ConfigureAwait(false);
		token.ThrowIfCancellationRequested();
		if (result.Embeddings.Length != tokens.Length || result.Embeddings.Any(vector => vector.Length != model.Dimensions))
		{
			// A vector the encoder returned but the contract cannot use is a failure, not a result.
			throw new InferenceException(InferenceFailureCode.ExecutionFailed,
				"The embedding model returned vectors of the wrong number or size.");
		}

		var vectors = Array.AsReadOnly(result.Embeddings.Select(vector => Reduce(vector, dimensions)).ToArray());
		return new EmbeddingRun(vectors, dimensions, truncated.AsReadOnly(), result.PromptTokens);
	}

	internal static float[] Reduce(float[] vector, int dimensions)
	{
		// For example, [3, 4, 12] with dimensions 2 keeps [3, 4]; its length is 5, giving [0.6,
		// 0.8]. A zero or non-finite length throws instead of dividing.
		float[] reduced = vector[..dimensions];
		double length = Math.Sqrt(reduced.Sum(value => (double)value * value));
		if (length == 0 || !double.IsFinite(length))
		{
			throw new InferenceException(InferenceFailureCode.ExecutionFailed,
				"The embedding model returned a vector with no direction.");
		}

		for (int index = 0; index < reduced.Length; index++)
		{
			reduced[index] = (float)(reduced[index] / length);
		}

		return reduced;
	}

	private static int Validate(IEmbeddingModel model, TensorEmbeddingArchitecture architecture, EmbeddingRequest request)
	{
		InferenceException Invalid(string message) => new(InferenceFailureCode.InvalidRequest, message);
		// This check and the blank-text check below share one message.
		if (request.Inputs == null || request.Inputs.Count == 0 || request.Inputs.Any(input => input == null))
		{
			throw Invalid("An embedding request needs at least one input, and no input may be empty.");
		}

		if (request.Inputs.Any(input => input is not TextEmbeddingInput))
		{
			// The text input is the only input this backend runs, and the request type is open.
			throw new InferenceException(InferenceFailureCode.UnsupportedFeature,
				"This embedding model accepts text only.");
		}

		if (request.Inputs.Cast<TextEmbeddingInput>().Any(input => string.IsNullOrWhiteSpace(input.Text)))
		{
			throw Invalid("An embedding request needs at least one input, and no input may be empty.");
		}

		if (!Enum.IsDefined(request.Kind))
		{
			throw Invalid("The embedding input kind is not defined.");
		}

		if (request.Instruction != null &&
			(request.Kind != EmbeddingInputKind.Query || !architecture.TakesInstruction))
		{
			throw Invalid("Only a query to a model that takes an instruction may state one.");
		}

		// When no size is requested, the model's full width is used, and that width must still
		// appear in the architecture's supported list.
		int dimensions = request.Dimensions ?? model.Dimensions;
		if (!architecture.SupportedDimensions.Contains(dimensions) || dimensions > model.Dimensions)
		{
			throw new InferenceException(InferenceFailureCode.UnsupportedFeature,
				$"This model returns vectors of {string.Join(", ", architecture.SupportedDimensions)} dimensions, not {dimensions}.");
		}

		return dimensions;
	}

	private static int[]? Tokenize(IEmbeddingModel model, string text)
	{
		try
		{
			return model.Tokenize(text);
		}
		catch (ArgumentException)
		{
			return null;
		}
	}

	private static int[] TokenizeCut(IEmbeddingModel model, string text)
	{
		try
		{
			return model.Tokenize(text, true);
		}
		catch (ArgumentException error)
		{
			throw new InferenceException(InferenceFailureCode.InvalidRequest, "An embedding input produces no tokens.", error);
		}
	}
}
