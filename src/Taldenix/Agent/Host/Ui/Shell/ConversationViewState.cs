namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// Where the keyboard selection sits among the session list and the open
/// conversation, so one surface can move between them without remembering who
/// had focus before.
/// </summary>
public enum ConversationFocus
{
    /// <summary>No surface has claimed the keyboard yet.</summary>
    None,

    /// <summary>The open conversation, which takes typing as soon as the window opens.</summary>
    Conversation,

    /// <summary>The session row the selection is on.</summary>
    Sessions
}
