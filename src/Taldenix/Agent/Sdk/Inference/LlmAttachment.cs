/*
 * Carries the raw bytes of an attachment together with its kind, its file name and an optional
 * media type.
 */
namespace Taldenix.Agent.Sdk.Inference;

/// <summary>Generic provider-independent binary attachment.</summary>
public sealed record LlmAttachment : LlmMessageAttachment
{
	public required LlmBinaryKind Kind { get; init; }
	public required string FileName { get; init; }
	public string? MediaType { get; init; }
	public required ReadOnlyMemory<byte> Data { get; init; }
}
