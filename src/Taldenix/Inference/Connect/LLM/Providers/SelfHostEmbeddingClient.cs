/*
 * Embeds text through an engine the host supplies instead of a network service. EmbedAsync first
 * runs ValidateRequest, which rejects unsupported connection options, a blank endpoint, any
 * provider options and a non-positive vector size. It then fetches the engine named by the
 * endpoint from the host, copies the request fields into an EmbeddingRequest, and maps the
 * engine's result onto an LlmEmbeddingResult.
 */
using Taldenix.Inference.Common.Embedding;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// An embedding client that embeds with the encoder the host supplies. It performs
/// none of the runtime's work: pooling, normalization and tokenization are all the engine's.
/// </summary>
internal sealed class SelfHostEmbeddingClient : ILlmEmbeddingClient
{
	private readonly ILlmSelfHost host;

	public SelfHostEmbeddingClient(ILlmSelfHost host)
	{
		this.host = host;
	}

	public bool Supports(LlmTransport transport) => transport == LlmTransport.SelfHost;

	public void ValidateRequest(LlmConnection connection, LlmEmbeddingRequest request)
	{
		ArgumentNullException.ThrowIfNull(connection);
		ArgumentNullException.ThrowIfNull(request);

		// Uses the same option check as SelfHostLlmClient, so both clients refuse the same
		// connections. The check's second item becomes the exception message.
		if (SelfHostLlmClient.UnsupportedOptions(connection) is var unsupported && unsupported is not null)
			throw new NotSupportedException(unsupported.Value.Item2);

		if (string.IsNullOrWhiteSpace(connection.Endpoint))
			throw new ArgumentException(
				$"A SelfHost connection names its engine in its endpoint.",
				nameof(connection));

		if (request.ProviderOptions.Count > 0)
			throw new ArgumentException(
				"A SelfHost engine accepts no provider request options.",
				nameof(request));

		// A null Dimensions passes through unchanged, while a value such as 0 or -3 throws.
		if (request.Dimensions is { } dimensions and <= 0)
			throw new ArgumentException("A requested vector size must be positive.", nameof(request));
	}

	public async Task<LlmEmbeddingResult> EmbedAsync(
		LlmConnection connection,
		LlmEmbeddingRequest request,
		CancellationToken cancellationToken = default)
	{
		// Validating here means a caller that skips ValidateRequest still never reaches the host
		// with a bad request.
		ValidateRequest(connection, request);

		var inference = await host
			.GetEmbeddingInferenceAsync(connection.Endpoint, cancellationToken)
			.ConfigureAwait(false);

		var result = await inference
			.EmbedAsync(new EmbeddingRequest
			{
				ModelId = request.ModelId,
				Inputs = request.Inputs,
				Kind = request.Kind,
				Instruction = request.Instruction,
				Dimensions = request.Dimensions,
				Truncate = request.Truncate
			}, cancellationToken)
			.ConfigureAwait(false);

		return new LlmEmbeddingResult
		{
			Vectors = result.Vectors,
			Usage = new LlmEmbeddingUsage(result.Usage.InputTokens, result.Usage.InputTokens),
			ModelId = result.Provenance.ModelId,
			ModelFingerprint = result.ModelFingerprint,
			TruncatedInputs = result.TruncatedInputs,
			Diagnostics = new LlmProviderDiagnostics(200)
		};
	}
}
