using System;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// A plugin's own human-input request, displayed in the transcript. Legacy
/// <c>PluginApi:AskHuman</c> rows remain compatibility data while
/// input-request/interaction rows replace the suspension path.
///
/// <para>This differs from the demand rows in <see cref="ConversationMessageRowDto"/>
/// (the player-to-plugin demands on the conversation). A conversation-demand/its
/// reply rows and this plugin-requested row are therefore kept apart.</para>
///
/// <para>See <c>.overprotect SESSIONS.md - Plugin Transcripts And Conversations</c> and <c>.overprotect/10 - plugin system.md</c>
/// (<c>HumanQuestions</c> table).</para>
/// </summary>
public sealed record HumanQuestionRowDto : TranscriptRowDto
{
    public Guid Id { get; init; }
    public Guid SessionId { get; init; }
    public Guid RunId { get; init; }
    /// <summary>Durable plugin invocation identity of the blocked request.</summary>
    public string InvocationId { get; init; } = string.Empty;
    public string PluginId { get; init; } = string.Empty;
    public string Payload { get; init; } = string.Empty;
    public int State { get; init; }
    /// <summary>
    /// Unlike the other strings, this has no default. It stays null until an answer is written, so
    /// check for null before use.
    /// </summary>
    public string Answer { get; init; }
    public string AnswerDisplay { get; init; }
    public long CreatedTicks { get; init; }
    /// <summary>
    /// Null until the request closes. A value here sits beside CreatedTicks on the same tick scale.
    /// </summary>
    public long? ClosedTicks { get; init; }
    /// <summary>Compatibility link to the interaction.</summary>
    public Guid? RelatedQuestionId { get; init; }
}
