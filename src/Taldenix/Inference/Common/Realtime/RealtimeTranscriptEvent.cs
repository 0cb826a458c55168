/*
 * A realtime event holding transcript text with IsInput, IsSnapshot and IsFinal flags, all of
 * which JSON input must supply.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Realtime;

public sealed record RealtimeTranscriptEvent(
	RealtimeEventIdentity Identity,
	string Text,
	bool IsInput,
	bool IsSnapshot,
	bool IsFinal) : RealtimeEvent(Identity) {
	[JsonRequired]
	public bool IsInput { get; init; } = IsInput;

	[JsonRequired]
	public bool IsSnapshot { get; init; } = IsSnapshot;

	[JsonRequired]
	public bool IsFinal { get; init; } = IsFinal;

	[JsonRequired]
	public string Text { get; init => field = RealtimeData.Required(value); } = RealtimeData.Required(Text);

	/// <summary>
	/// Returns a fixed string, leaving the transcript text and flags out of any printed or logged
	/// form.
	/// </summary>
	public override string ToString() => "RealtimeTranscriptEvent { <event> }";
}
