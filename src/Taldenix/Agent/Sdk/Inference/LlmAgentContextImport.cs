/*
 * Models the context import mode as an open string enumeration with three known values, where
 * Parse wraps any other string in a new instance instead of rejecting it.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

[JsonConverter(typeof(OpenEnumJsonConverter<LlmAgentContextImport>))]
public readonly record struct LlmAgentContextImport : IOpenEnumeration<LlmAgentContextImport>
{
	public static LlmAgentContextImport None { get; } = new("none");
	public static LlmAgentContextImport Structured { get; } = new("structured");
	public static LlmAgentContextImport OpeningContext { get; } = new("opening-context");

	public static IReadOnlyList<LlmAgentContextImport> Known { get; } = [None, Structured, OpeningContext];

	private readonly string? value;
	private LlmAgentContextImport(string value) => this.value = value;

	/// <summary>
	/// A default-constructed struct has a null field, so it reports "none" and compares equal to
	/// None.
	/// </summary>
	public string Value => value ?? "none";
	public bool IsKnown => Known.Contains(this);
	public static LlmAgentContextImport Parse(string value) => OpenEnumeration.Parse(value, unknown => new LlmAgentContextImport(unknown));
	/// <summary>
	/// Comparison is ordinal on Value, so "None" differs from "none" and is not IsKnown.
	/// </summary>
	public bool Equals(LlmAgentContextImport other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
	public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
	public override string ToString() => Value;
}
