using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>Normalized attachment kind for SDK-to-service binary payloads.</summary>
[JsonConverter(typeof(OpenEnumJsonConverter<LlmBinaryKind>))]
public readonly record struct LlmBinaryKind : IOpenEnumeration<LlmBinaryKind>
{
	/// <summary>Still image or raster visual payload.</summary>
	public static LlmBinaryKind Image { get; } = new("image");

	/// <summary>Document payload such as PDF, Word, Excel, PowerPoint, or plain text.</summary>
	public static LlmBinaryKind Document { get; } = new("document");

	/// <summary>Audio payload.</summary>
	public static LlmBinaryKind Audio { get; } = new("audio");

	/// <summary>Uncategorized binary payload.</summary>
	public static LlmBinaryKind Other { get; } = new("other");

	/// <summary>Well-known values understood by this SDK version.</summary>
	public static IReadOnlyList<LlmBinaryKind> Known { get; } = [Image, Document, Audio, Other];

	/// <summary>
	/// Null only for default(LlmBinaryKind), which reads as "image" through Value.
	/// </summary>
	private readonly string? value;
	private LlmBinaryKind(string value) => this.value = value;

	/// <summary>Stable wire value.</summary>
	public string Value => value ?? "image";

	/// <summary>Whether this SDK version recognizes the value.</summary>
	public bool IsKnown => Known.Contains(this);

	/// <summary>Parses a service value without rejecting values introduced later.</summary>
	public static LlmBinaryKind Parse(string value) =>
		OpenEnumeration.Parse(value, unknown => new LlmBinaryKind(unknown));

	/// <summary>
	/// Compares the resolved Value ordinally, so a default instance equals Image, and "Image"
	/// differs from "image".
	/// </summary>
	public bool Equals(LlmBinaryKind other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
	public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
	public override string ToString() => Value;
}
