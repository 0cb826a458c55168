using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using Taldenix.Agent.Common.UI.Transcript;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// The conversation shell's entire UI-facing state: one value, replaced —
/// never mutated — by <see cref="ConversationReducer"/>. Each conversation
/// owns its own <see cref="SessionView"/> (a draft in composition, the IDs
/// its messages have been delivered under, and the presentation
/// preferences that belong to that same thread — W.9), so switching between
/// threads restores each one's own state; there is no service-level or
/// app-level conversation state at all any more. The layout state machines
/// (<see cref="LayoutState"/>, <see cref="OpenArtifactState"/>) are
/// deliberately outside this — chrome is not conversation state.
/// </summary>
public sealed record ConversationViewState
{
    /// <summary>
    /// Keyed by conversation id; a thread with no entry reads as SessionView.Empty, so absence and
    /// an empty view mean the same thing.
    /// </summary>
    public ImmutableDictionary<Guid, SessionView> Sessions { get; init; } =
        ImmutableDictionary<Guid, SessionView>.Empty;

    /// <summary>
    /// The one in-flight keyboard-driven action (rename, fork, delete) or
    /// pending CONFIRM request (W.10), or <see cref="ConversationFocus.None"/>.
    /// Held here, not inside the panel, so a stray cancellation — or the
    /// same request arriving twice — cannot misfire into a focus shift.
    /// </summary>
    public ConversationFocus Focus { get; init; } = ConversationFocus.None;

    /// <summary>
    /// A fresh record by default, so there is never a null panel view to guard against.
    /// </summary>
    public WorkersPanelView Workers { get; init; } = new();

    /// <summary>
    /// Bumped by <see cref="ConversationReducer"/> whenever a draft's text is
    /// replaced from outside (a per-conversation command's TEMPLATE, or
    /// history recall). Held here rather than on <see cref="SessionView"/> —
    /// <see cref="DraftView"/> compares revision counters directly as its
    /// "did the draft change from outside" signal.
    /// </summary>
    public long NextDraftRevision { get; init; } = 1;
}

/// <summary>
/// Per-conversation composition and reading state. Every member has a default, so new() is a valid
/// empty view.
/// </summary>
public sealed record SessionView
{
    /// <summary>
    /// A shared instance, which is harmless because the record is immutable and changes only
    /// through with-expressions.
    /// </summary>
    public static SessionView Empty { get; } = new();

    /// <summary>
    /// Never null, so IsEmpty can test Length without a null check.
    /// </summary>
    public string Draft { get; init; } = string.Empty;

    /// <summary>
    /// The attachments currently chosen for the pending submission (free
    /// text paths, verbatim — sidecar content, not yet read). Part of the
    /// conversation's view state so attach-then-wait-then-send works: the
    /// view can tear down and rebuild while generation runs, and the
    /// attachments must still be there when the user finally sends — the
    /// same lifetime as the draft text itself.
    /// </summary>
    public ImmutableList<Attachment> Attachments { get; init; } = ImmutableList.Create<Attachment>();

    /// <summary>
    /// The sidecar-prepared (text) LLM form of <see cref="Attachments"/>,
    /// produced when they were attached — <see cref="ConversationReducer"/>
    /// never performs IO, so this arrives from the sidecar finishing,
    /// remains keyed to exactly the current attachment list (an edit drops
    /// it), and is what <see cref="ConversationBinder"/> sends at
    /// submission. Discarded on submit along with everything else here.
    /// </summary>
    public ImmutableList<LlmAttachment> PreparedAttachments { get; init; } = ImmutableList.Create<LlmAttachment>();

    /// <summary>
    /// How the draft's current text got there (the composition toolbar's
    /// insertion buttons highlight from this —
    /// <see cref="DraftView"/>). Pending per conversation, like
    /// <see cref="Draft"/>: each thread remembers its own last source
    /// independently of the others.
    /// </summary>
    public PromptProvenance? Provenance { get; init; }

    /// <summary>
    /// Backs <see cref="DraftView"/>'s external-change detection. Bumped by
    /// the reducer (from <see cref="ConversationViewState.NextDraftRevision"/>)
    /// only on external change.
    /// </summary>
    public long DraftRevision { get; init; }

    /// <summary>
    /// A one-shot, non-blocking notice shown under the editor for one
    /// specific named problem only — an attachment that couldn't be read,
    /// or a per-conversation format that needs authoring first. The user
    /// keeps typing regardless.
    /// </summary>
    public string? AttachError { get; init; }

    /// <summary>
    /// The previous assistant turn's token figures — the text the default
    /// conversation command's INCLUDE placeholder (<c>{{token_usage}}</c>)
    /// expands to.
    /// </summary>
    public string? TokenUsage { get; init; }

    /// <summary>The previewed command's one-shot HELP text (W.5).</summary>
    public string? CommandHelp { get; init; }

    /// <summary>
    /// Messages this conversation has accepted for processing, held in
    /// arrival order by <see cref="ConversationReducer"/>'s per-conversation
    /// pending queue (W.4). Ignored at serialization, so a reload always
    /// starts with an empty queue.
    /// </summary>
    [JsonIgnore]
    public ImmutableList<SubmittedMessage> Submitted { get; init; } = ImmutableList.Create<SubmittedMessage>();

    /// <summary>
    /// Where this thread's transcript was left reading, verbatim. Restored
    /// into the fresh view so switching threads puts each one back where the
    /// reader left it; null until the transcript first scrolls.
    /// </summary>
    public TranscriptAnchor? Anchor { get; init; }

    /// <summary>
    /// True only when nothing here would be lost if the entry were dropped. Provenance,
    /// DraftRevision and TokenUsage are not checked, so a view that differs only in those still
    /// counts as empty.
    /// </summary>
    public bool IsEmpty() =>
        Draft.Length == 0
        && Attachments.IsEmpty
        && PreparedAttachments.IsEmpty
        && AttachError is null
        && CommandHelp is null
        && Anchor is null
        && Submitted.IsEmpty;
}

/// <summary>
/// One message the user has submitted that the assistant will answer in a
/// future turn — visible in the transcript immediately, in arrival order,
/// below the committed history and independent of the draft (W.4).
/// <see cref="InputId"/> is the <c>AgentLoop</c> input that delivered it:
/// present exactly when the message has left the pending queue for a live
/// turn that will serve it, absent while it still waits.
/// <see cref="QueueRevision"/> is the conversation's queue revision this
/// message's presence corresponds to.
/// </summary>
public sealed record SubmittedMessage(
    Guid Id,
    string Text,
    Guid? InputId = null,
    long QueueRevision = 0);

/// <summary>
/// Workers panel state: the open worker modal, the worker list's scroll
/// offset, and each conversation's last-known transcript position
/// (<see cref="Anchors"/>, <see cref="ListScroll"/>).
/// </summary>
public sealed record WorkersPanelView
{
    /// <summary>
    /// The head conversation with the worker modal open. Presence is
    /// openness.
    /// </summary>
    public Guid? ParentId { get; init; }

    /// <summary>
    /// The maximised worker's item id, or null.
    /// </summary>
    public Guid? WorkerId { get; init; }

    /// <summary>Worker list scroll verticalOffset (DIPs), clamped at use.</summary>
    public double ListScroll { get; init; }

    /// <summary>Each conversation's last-known transcript scroll position
    /// (W.7.6), handed to a conversation's fresh view on tab switch so it
    /// resumes where the reader left it. Anchors, not pixels: content
    /// reflows between sessions. Absent just means "open at the bottom",
    /// the default.</summary>
    public ImmutableDictionary<Guid, TranscriptAnchor> Anchors { get; init; } =
        ImmutableDictionary<Guid, TranscriptAnchor>.Empty;
}
