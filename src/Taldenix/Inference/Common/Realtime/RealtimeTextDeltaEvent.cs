/*
 * A realtime event holding one piece of streamed text; Text passes through RealtimeData.Required
 * on construction and on init.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Realtime;

public sealed record RealtimeTextDeltaEvent(RealtimeEventIdentity Identity, string Text) : RealtimeEvent(Identity) {
	[JsonRequired]
	public string Text { get; init => field = RealtimeData.Required(value); } = RealtimeData.Required(Text);

	public override string ToString() => "RealtimeTextDeltaEvent { <event> }";
}
