namespace Taldenix.Agent.Plugin;

/// <summary>What putting a held message back did.</summary>
public enum QueuedEditSaveStatus
{
    /// <summary>It is back waiting, as they left it.</summary>
    Saved,

    /// <summary>
    /// They are no longer holding it (cancelled the edit, or already saved it once), so
    /// nothing changed and the text they typed is not waiting anywhere.
    /// </summary>
    NotWaiting,

    /// <summary>Another edit took it between their begin and their save, and is holding it now.</summary>
    HoldEnded,
}

/// <summary>What asking to hold a waiting message for an edit did.</summary>
public enum QueuedEditStatus
{
    /// <summary>
    /// The edit was granted and the message is now held out of the queue for this editor alone.
    /// </summary>
    Held,
    /// <summary>
    /// The message is not waiting any more, whether sent, removed or never queued, so there is
    /// nothing to hold.
    /// </summary>
    NotWaiting,
    /// <summary>
    /// Another editor holds it already, so this one must wait or give up rather than take it.
    /// </summary>
    EditedElsewhere,
}
