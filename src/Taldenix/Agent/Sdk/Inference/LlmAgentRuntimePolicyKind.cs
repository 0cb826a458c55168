/*
 * Models the runtime policy kind as an open string enumeration with two known values, where Parse
 * wraps unrecognized strings instead of failing.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

[JsonConverter(typeof(OpenEnumJsonConverter<LlmAgentRuntimePolicyKind>))]
public readonly record struct LlmAgentRuntimePolicyKind : IOpenEnumeration<LlmAgentRuntimePolicyKind>
{
	public static LlmAgentRuntimePolicyKind HostControlled { get; } = new("host-controlled");
	public static LlmAgentRuntimePolicyKind ProviderConfigured { get; } = new("provider-configured");

	public static IReadOnlyList<LlmAgentRuntimePolicyKind> Known { get; } = [HostControlled, ProviderConfigured];

	private readonly string? value;
	private LlmAgentRuntimePolicyKind(string value) => this.value = value;

	/// <summary>
	/// The default struct value has no string, so it reports "host-controlled" and equals
	/// HostControlled under Equals.
	/// </summary>
	public string Value => value ?? "host-controlled";
	/// <summary>
	/// Contains goes through the ordinal Equals below, so a differently cased string is not known.
	/// </summary>
	public bool IsKnown => Known.Contains(this);
	public static LlmAgentRuntimePolicyKind Parse(string value) => OpenEnumeration.Parse(value, unknown => new LlmAgentRuntimePolicyKind(unknown));
	public bool Equals(LlmAgentRuntimePolicyKind other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
	public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
	public override string ToString() => Value;
}
