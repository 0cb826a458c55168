namespace Taldenix.Agent.Plugin;

/// <summary>
/// The plugin sends a message. Like typing in the composer:
/// both return the prompt's id, and the message keeps its waiting slot until its turn comes.
/// </summary>
public interface IPersonSends
{
    /// <summary>
    /// Adds a message to the end of the session's waiting ones.
    /// </summary>
    /// <exception cref="ArgumentException"> when both text and files are missing.</exception>
    Task<Guid> SendAsync( Guid sessionId, string? text, IReadOnlyList<PersonSendFile> files,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// As <see cref="SendAsync"/>, stamped as the plugin speaking, as an app that works on
    /// its own asks the agent to (its source is plugin rather than person).
    /// </summary>
    Task<Guid> SendAsPluginAsync( Guid sessionId, string? text, IReadOnlyList<PersonSendFile> files,
        CancellationToken cancellationToken = default );

    /// <summary>Drops a not-yet-sent message, by the id its SendAsync returned.</summary>
    Task RemoveQueuedAsync( Guid sessionId, Guid promptId, CancellationToken cancellationToken = default );

    /// <summary>
    /// Holds a waiting message out of the queue, open for one editor, as the composer holds
    /// a waiting message it brings back to be edited.
    /// </summary>
    Task<QueuedEditStart> BeginQueuedEditAsync( Guid sessionId, Guid promptId, CancellationToken cancellationToken = default );

    /// <summary>Puts a held message back with the text the person finished with.</summary>
    /// <param name="editId">The id <see cref="BeginQueuedEditAsync"/> returned.</param>
    /// <param name="kept">The files the person kept, by position in what it returned.</param>
    Task<QueuedEditSaveStatus> SaveQueuedEditAsync( Guid sessionId, Guid promptId,
        Guid editId, string text, IReadOnlyList<int> kept, CancellationToken cancellationToken = default );

    /// <summary>Puts a held message back with nothing changed.</summary>
    /// <param name="editId">The id <see cref="BeginQueuedEditAsync"/> returned.</param>
    Task CancelQueuedEditAsync( Guid sessionId, Guid promptId, Guid editId, CancellationToken cancellationToken = default );
}
