using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Agent.Common.UI.Transcript;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// Where the keyboard selection sits among the session list and the open
/// conversation, so one surface can move between them without remembering who
/// had focus before.
/// </summary>
public enum ConversationFocus
{
    /// <summary>The open conversation, which takes typing as soon as the window opens.</summary>
    Conversation,

    /// <summary>The session row the selection is on.</summary>
    Sessions
}

/// <summary>
/// The small bag of UI state the composer persists between runs — chat
/// drafts, the scroll anchor, queued prompts — kept behind the conversation
/// surface.
/// </summary>
/// <param name="Draft">The composer's unsent draft text.</param>
/// <param name="Anchor">The transcript's scroll anchor, restored to where reading stopped.</param>
/// <param name="Attachments">Files of any kind attached to the draft.</param>
/// <param name="AttachError">Why the last send was refused and the draft kept, or null when it was not.</param>
/// <param name="CommandHelp">Help or list text from an exact client command, or null when the draft was sent.</param>
/// <param name="Submitted">Sends still in transit, shown before the provider persists them.</param>
public sealed record SessionView(
    [property: JsonPropertyName("draft")] string Draft,
    [property: JsonPropertyName("anchor")] TranscriptAnchor Anchor,
    [property: JsonPropertyName("attachments")] ImmutableList<Attachment> Attachments,
    [property: JsonIgnore] string? AttachError,
    [property: JsonIgnore] string? CommandHelp,
    [property: JsonIgnore] ImmutableList<SubmittedMessage> Submitted,
    [property: JsonPropertyName("preparedAttachments")] ImmutableList<LlmAttachment> PreparedAttachments,
    [property: JsonPropertyName("draftRevision")] long DraftRevision = 0,
    [property: JsonPropertyName("provenance")] PromptProvenance? Provenance = null)
{
    /// <summary>One session's view, carrying nothing unsent and pinned to the bottom.</summary>
    public static readonly SessionView Empty = new(
        string.Empty, TranscriptAnchor.Default, [],
        null, null, [],
        []);

    /// <summary>Whether the view still carries anything worth keeping.</summary>
    public bool IsEmpty() => Draft.Length == 0 && Attachments.IsEmpty && PreparedAttachments.IsEmpty
        && AttachError is null && CommandHelp is null && Submitted.IsEmpty
        && DraftRevision == 0 && Provenance is null;
}

/// <summary>One send that has not yet appeared in durable conversation events.</summary>
/// <param name="Id">Stable identity in a queue, where two drafts can read alike.</param>
/// <param name="Text">The draft text and file names shown while the labeled hold lasts.</param>
/// <param name="InputId">The prompt identity, once staged.</param>
/// <param name="QueueRevision">Queue observation at staging, proof of later queue resolution.</param>
public sealed record SubmittedMessage(
    Guid Id,
    string Text,
    Guid? InputId = null,
    long QueueRevision = 0);

/// <summary>
/// Conversation state per session: every open session keeps its own draft,
/// queued messages, and anchor, so selecting one never reaches into another’s.
/// Sessions without unsent work are left out.
/// </summary>
/// <param name="Sessions">Each session that has unsent work, and just that.</param>
/// <param name="Focus">Which surface the selection driver leaves the keyboard on.</param>
/// <param name="NextDraftRevision">Next saved composer-edit identity.</param>
public sealed record ConversationViewState(
    [property: JsonPropertyName("sessions")] ImmutableDictionary<Guid, SessionView> Sessions,
    [property: JsonPropertyName("focus")] ConversationFocus Focus,
    [property: JsonPropertyName("nextDraftRevision")] long NextDraftRevision = 0);

/// <summary>JSON context for the conversation provider share.</summary>
[JsonSerializable(typeof(ConversationViewState))]
[JsonSerializable(typeof(ImmutableDictionary<Guid, SessionView>))]
[JsonSerializable(typeof(TranscriptAnchor))]
[JsonSerializable(typeof(TranscriptAnchorKind))]
[JsonSerializable(typeof(Attachment))]
[JsonSerializable(typeof(ImmutableList<Attachment>))]
[JsonSerializable(typeof(AttachmentKind))]
[JsonSerializable(typeof(LlmAttachment))]
[JsonSerializable(typeof(ImmutableList<LlmAttachment>))]
[JsonSerializable(typeof(LlmBinaryKind))]
public sealed partial class ConversationViewJson : JsonSerializerContext;
