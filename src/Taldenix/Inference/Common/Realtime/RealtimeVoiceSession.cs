namespace Taldenix.Inference.Common.Realtime;

/// <summary>A bidirectional realtime voice connection whose events must be consumed exactly once.</summary>
public interface IRealtimeVoiceSession : IAsyncDisposable
{
    /// <summary>Communication-level events from the session. Enumerate at most once.</summary>
    IAsyncEnumerable<RealtimeEvent> Events { get; }

    /// <summary>Replaces the mutable session state using remote replace semantics.</summary>
    Task UpdateSessionAsync(
        RealtimeSessionConfig config,
        CancellationToken cancellationToken = default);

    /// <summary>Appends one audio chunk using the configured input format and transport.</summary>
    Task AppendAudioAsync(
        ReadOnlyMemory<byte> audio,
        CancellationToken cancellationToken = default);

    /// <summary>Commits buffered input audio. Disable automatic turn detection before using this.</summary>
    Task CommitAudioAsync(CancellationToken cancellationToken = default);

    /// <summary>Clears only buffered, uncommitted input audio.</summary>
    Task ClearAudioAsync(CancellationToken cancellationToken = default);

    /// <summary>Inserts an item into the durable remote conversation.</summary>
    Task AddItemAsync(
        RealtimeConversationItem item,
        string? previousItemId = null,
        CancellationToken cancellationToken = default);

    /// <summary>Deletes one durable conversation item without deleting client-side history.</summary>
    Task DeleteItemAsync(string itemId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Truncates an assistant audio item to what the user actually heard and clears unplayed audio.
    /// </summary>
    Task TruncateItemAsync(
        string itemId,
        int contentIndex,
        TimeSpan audioEnd,
        CancellationToken cancellationToken = default);

    /// <summary>Creates a response using session defaults plus any supplied one-response overrides.</summary>
    Task CreateResponseAsync(
        RealtimeResponseOptions? options = null,
        CancellationToken cancellationToken = default);

    /// <summary>Cancels the indicated response; when <paramref name="responseId"/> is null, cancels the current one.</summary>
    Task CancelResponseAsync(string? responseId = null, CancellationToken cancellationToken = default);

    /// <summary>Submits the output of a client-executed function call.</summary>
    Task SubmitToolResultAsync(
        RealtimeToolResult result,
        CancellationToken cancellationToken = default);
}

public enum RealtimeAudioEncoding
{
    /// <summary>
    /// The same four encodings appear in SpeechAudioEncoding, but the two enums are separate types.
    /// </summary>
    Pcm16LittleEndian,
    Mulaw,
    Alaw,
    Opus,
}

public enum RealtimeAudioTransport
{
    /// <summary>
    /// Json and Binary set how AppendAudioAsync sends audio frames to the service.
    /// </summary>
    Json,
    Binary,
}

public enum RealtimeMessageRole
{
    /// <summary>
    /// System items can be inserted through AddItemAsync, next to user and assistant turns.
    /// </summary>
    User,
    Assistant,
    System,
}

public enum RealtimeModality
{
    /// <summary>
    /// Text and Audio are output modalities that can be chosen per session or per response.
    /// </summary>
    Text,
    Audio,
}
