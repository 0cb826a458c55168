using System;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// A <b>demand</b> row: the one message the player asked for.
/// <c>RecipientKind/Id</c> is its addressee — the
/// agent that must service it. The reply an agent writes back is <b>not</b> this
/// row mutating; it is the plugin's own transcript row whose
/// <see cref="ReplyTo"/> is this row's <see cref="Id"/>.
///
/// <para><see cref="WaitForReply"/> on the agent's own row is the
/// execution-time wait answer for the live turn; <see cref="InputId"/>,
/// <see cref="ReplyTo"/>, <see cref="Deadline"/>, and
/// <see cref="QuestionState"/> remain compatibility fields while callers move
/// toward run/request/interaction records.</para>
///
/// <para>LLM-conversation <i>demands</i> are the part of a conversation that doesn't
/// belong in the agent's own transcript: they're generated in some other context
/// and routed to the agent. They need to be tracked so the UI can show them
/// (like chat bubbles on both sides) and so we can possibly generate a memory
/// store from them and their replies.</para>
///
/// <para>This is a <i>derived projection</i>, not the authoritative log: it is folded
/// from committed transcript events (<c>ConversationMessageSent</c> for the demand,
/// the reply run's authored rows for the answer), so it is fully rebuilt when a
/// chat is restored.</para>
///
/// <para>See <c>.overprotect SESSIONS.md - Plugin Transcripts And Conversations</c>.</para>
/// </summary>
public sealed record ConversationMessageRowDto : TranscriptRowDto
{
    /// <summary>
    /// This is the value a reply row's ReplyTo points at. Keep it stable across rebuilds so those
    /// links still resolve.
    /// </summary>
    public Guid Id { get; init; }
    /// <summary>
    /// Which kind of actor owns the linked transcript event, as an <c>int</c>.
    /// </summary>
    public int SenderKind { get; init; }
    public Guid SenderId { get; init; }
    public Guid RunId { get; init; }
    /// <summary>The demand's own invocation identity.</summary>
    public string InvocationId { get; init; } = string.Empty;
    public string CreatorPluginId { get; init; } = string.Empty;
    public string Request { get; init; } = string.Empty;
    /// <summary>
    /// Read this together with RecipientId. The pair names the addressee, and the kind is stored as
    /// an int like SenderKind.
    /// </summary>
    public int RecipientKind { get; init; }
    public Guid RecipientId { get; init; }
    /// <summary><c>MessageKind</c> as an <c>int</c>.</summary>
    public int Kind { get; init; }
    public string Text { get; init; } = string.Empty;
    public long Created { get; init; }
    public long Revision { get; init; }
    /// <summary>Compatibility correlation to the interaction; <see cref="ReplyTo"/> is the plugin reply's handle to this demand.</summary>
    public Guid InputId { get; init; }
    /// <summary>
    /// Null on a demand row. A reply row carries the demand's Id here, so the UI can pair the two
    /// bubbles.
    /// </summary>
    public Guid? ReplyTo { get; init; }
    public bool WaitForReply { get; init; }
    /// <summary>
    /// Null when no deadline was recorded. Its unit is not fixed here, so compare it only with
    /// values written the same way.
    /// </summary>
    public long? Deadline { get; init; }
    /// <summary>Live <c>ConversationQuestionState</c> as an <c>int</c>, where the question row still exists.</summary>
    public int? QuestionState { get; init; }
    /// <summary>Authored answer this demand's interaction settled to.</summary>
    public Guid? OutcomeInputId { get; init; }
}
