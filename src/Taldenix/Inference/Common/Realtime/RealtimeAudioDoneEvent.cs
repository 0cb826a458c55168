/*
 * A realtime event with no payload beyond its identity; only its type carries meaning.
 */
namespace Taldenix.Inference.Common.Realtime;

public sealed record RealtimeAudioDoneEvent(RealtimeEventIdentity Identity) : RealtimeEvent(Identity) {
	public override string ToString() => "RealtimeAudioDoneEvent { <event> }";
}
