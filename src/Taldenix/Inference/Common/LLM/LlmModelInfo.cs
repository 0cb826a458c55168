namespace Taldenix.Inference.Common.LLM;


/// <summary>
/// Identifies an LLM model and the capabilities we know it for.
/// </summary>
/// <remarks>
/// With exceptions, <tt>null</tt> must be taken to mean "unknown."
/// </remarks>
/// <param name="Id">The unique model ID.</param>
/// <param name="DisplayName">User-facing name for the model.</param>
/// <param name="OwnedBy">Responsible party, if provided and available.</param>
/// <param name="Capabilities">Capabilities supported by this model.</param>
public sealed record LlmModelInfo(
	string Id,
	string DisplayName,
	string? OwnedBy = null,
	LlmCapabilities? Capabilities = null
)
{
	/// <summary>
	/// The service's best estimate of the model's maximum context window.
	/// </summary>
	public long? MaxContextTokens { get; init; }

	/// <summary>
	/// The service's best estimate of the model's maximum output length.
	/// </summary>
	public long? MaxOutputTokens { get; init; }

	/// <summary>
	/// Availability of the model.
	/// </summary>
	public LlmModelAvailability Availability { get; init; }

	/// <summary>
	/// When the model's availability was last confirmed.
	/// </summary>
	public DateTimeOffset? AvailabilityCheckedAt { get; init; }

	/// <summary>
	/// User-facing reason for reported availability, generally an error string.
	/// </summary>
	public string? AvailabilityReason { get; init; }
}
