/*
 * Defines immutable records for realtime session, conversation, input speech, input buffer, item
 * and content part events, each built on RealtimeEvent with its identity. Every record except the
 * conversation-created one carries a Stage string that JSON must supply, and that is passed
 * through RealtimeData.Required whenever it is set. Every ToString returns fixed text, so no
 * member values are printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Realtime;

public sealed record RealtimeSessionEvent(
    RealtimeEventIdentity Identity,
    string Stage,
    string? SessionId,
    RealtimeSessionConfig? Configuration) : RealtimeEvent(Identity) {
    /// <summary>
    /// The explicit property replaces the generated one for the positional Stage parameter. Its
    /// initializer passes that parameter through RealtimeData.Required at construction, and the
    /// init accessor does the same for object initializers, with-expressions and deserialization.
    /// </summary>
    [JsonRequired]
    public string Stage { get; init => field = RealtimeData.Required(value); } = RealtimeData.Required(Stage);
    public IReadOnlyList<RealtimeModality>? Modalities {
        get;
        // A null list stays null. Otherwise each modality is mapped through RealtimeData.Defined
        // into a new array before RealtimeData.Copy, so later edits to the caller's list do not
        // reach the event.
        init => field = value is null ? null : RealtimeData.Copy(value.Select(RealtimeData.Defined).ToArray());
    }

    public override string ToString() => "RealtimeSessionEvent { <event> }";
}

public sealed record RealtimeConversationCreatedEvent(
    RealtimeEventIdentity Identity,
    RealtimeConversationReference? Conversation) : RealtimeEvent(Identity) {
    public override string ToString() => "RealtimeConversationCreatedEvent { <event> }";
}

public sealed record RealtimeInputSpeechEvent(
    RealtimeEventIdentity Identity,
    string Stage,
    TimeSpan? Start,
    TimeSpan? End) : RealtimeEvent(Identity) {
    [JsonRequired]
    public string Stage { get; init => field = RealtimeData.Required(value); } = RealtimeData.Required(Stage);

    public override string ToString() => "RealtimeInputSpeechEvent { <event> }";
}

public sealed record RealtimeInputBufferEvent(
    RealtimeEventIdentity Identity,
    string Stage,
    string? PreviousItemId) : RealtimeEvent(Identity) {
    [JsonRequired]
    public string Stage { get; init => field = RealtimeData.Required(value); } = RealtimeData.Required(Stage);

    public override string ToString() => "RealtimeInputBufferEvent { <event> }";
}

public sealed record RealtimeItemEvent(
    RealtimeEventIdentity Identity,
    string Stage,
    RealtimeConversationItem? Item,
    string? PreviousItemId,
    TimeSpan? AudioEnd = null,
    string? Transcript = null) : RealtimeEvent(Identity) {
    [JsonRequired]
    public string Stage { get; init => field = RealtimeData.Required(value); } = RealtimeData.Required(Stage);
    public string? ProviderStatus { get; init; }

    public override string ToString() => "RealtimeItemEvent { <event> }";
}

public sealed record RealtimeContentPartEvent(
    RealtimeEventIdentity Identity,
    string Stage,
    RealtimeContent? Part) : RealtimeEvent(Identity) {
    [JsonRequired]
    public string Stage { get; init => field = RealtimeData.Required(value); } = RealtimeData.Required(Stage);

    public override string ToString() => "RealtimeContentPartEvent { <event> }";
}
