/*
 * A realtime event carrying a function call's id, name and argument text plus an IsFinal flag;
 * JSON input must supply IsFinal and Arguments.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Realtime;

public sealed record RealtimeFunctionArgumentsEvent(
	RealtimeEventIdentity Identity,
	string CallId,
	string Name,
	string Arguments,
	bool IsFinal) : RealtimeEvent(Identity) {
	public string CallId { get; init; } = CallId;

	public string Name { get; init; } = Name;

	[JsonRequired]
	public bool IsFinal { get; init; } = IsFinal;

	[JsonRequired]
	public string Arguments { get; init => field = RealtimeData.Required(value); } = RealtimeData.Required(Arguments);

	public override string ToString() => "RealtimeFunctionArgumentsEvent { <event> }";
}
