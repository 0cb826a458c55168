/*
 * Carries one chunk of streamed audio bytes as a realtime event.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Realtime;

public sealed record RealtimeAudioDeltaEvent(RealtimeEventIdentity Identity, ReadOnlyMemory<byte> Audio) : RealtimeEvent(Identity) {
	/// <summary>
	/// The constructor and init both copy the bytes with ToArray, so the caller's buffers stay
	/// separate.
	/// </summary>
	[JsonRequired]
	public ReadOnlyMemory<byte> Audio { get; init => field = value.ToArray(); } = Audio.ToArray();

	public override string ToString() => "RealtimeAudioDeltaEvent { <event> }";
}
