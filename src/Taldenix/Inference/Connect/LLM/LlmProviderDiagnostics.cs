namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Describes the provider response observed for an already-dispatched inference attempt.
/// </summary>
/// <param name="HttpStatusCode">Provider HTTP status code, or zero when no HTTP response was observed.</param>
/// <param name="RequestId">Provider-assigned request identifier, or null when unavailable.</param>
/// <param name="RawFinalResponseJson">Raw JSON response body returned by the provider for the dispatched attempt.</param>
public sealed record LlmProviderDiagnostics(
	int HttpStatusCode,
	string? RequestId = null,
	string? RawFinalResponseJson = null);
