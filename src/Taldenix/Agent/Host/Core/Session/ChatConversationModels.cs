using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Question is only used for the answered-by-user title.
/// </summary>
public sealed record PeerMessageView(
    PeerMessageKind Kind,
    ConversationOwner Sender,
    string SenderTitle,
    string Text,
    string? Question = null)
{
    /// <summary>
    /// Line breaks in the question become spaces so the title stays on one line; a null question
    /// leaves the title ending after the colon.
    /// </summary>
    public string DisplayTitle => Kind switch
    {
        PeerMessageKind.Question => "Question from " + SenderTitle,
        PeerMessageKind.AnsweredByUser => "You answered " + SenderTitle + "'s question: " + Question?.ReplaceLineEndings(" "),
        _ => "Message from " + SenderTitle,
    };
}

public sealed record PeerQuestionView(ConversationQuestionState State, string? Reply);

/// <summary>
/// One recorded tool outcome in the shape a chat component thinks in: the run and
/// invocation it belongs to, the result itself and any content omitted from it. Any
/// component that renders a tool result needs these together, so they ride along.
/// </summary>
public sealed record ChatToolResult(
    Guid RunId,
    string InvocationId,
    AgentToolResult Result,
    IReadOnlyList<ToolContentOmission> OmittedContent)
{
    /// <summary>
    /// Compared by hand because the generated record equality would compare OmittedContent by
    /// reference; here two results with the same omissions in the same order are equal, and
    /// Question and PeerQuestion, declared outside the primary constructor, are included too.
    /// </summary>
    public bool Equals(ChatToolResult? other) => other is not null && RunId == other.RunId
            && InvocationId == other.InvocationId
            && object.Equals(Result, other.Result)
            && OmittedContent.SequenceEqual(other.OmittedContent)
            && object.Equals(Question, other.Question)
            && object.Equals(PeerQuestion, other.PeerQuestion);

    /// <summary>
    /// Hashes only the omission count, not its items, so lists equal by sequence still hash alike,
    /// keeping this consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(RunId, InvocationId, Result, OmittedContent.Count, Question, PeerQuestion);

    public HumanQuestionView? Question { get; init; }

    public PeerQuestionView? PeerQuestion { get; init; }
}

public sealed record HumanQuestionView(HumanQuestionState State, string? AnswerDisplay);

/// <summary>
/// One recorded tool action in the shape a chat component thinks in: the exact
/// argument text, whether it completed and succeeded, and the call's display name —
/// the label every surface puts on the action. Any component that shows an action
/// needs these together, so they ride together.
///
/// <see cref="Running"/> and <see cref="Success"/> are never serialized: a recorded call
/// is either completed (both explicit) or still running (<see cref="Running"/> true,
/// <see cref="Success"/> unknown). <see cref="ToText"/>/<see cref="FromText"/> round-trip
/// the call id, name, arguments and display name.
/// </summary>
public sealed record ChatToolCall(string CallId, string Name, string Arguments, bool Running = false, bool? Success = null)
{
    /// <summary>The ChatMessage <c>Role</c> a stored call travels under — the discriminator
    /// the host's history and streaming paths test to decode a row via <see cref="FromText"/>.</summary>
    public const string Role = "tool-call";

    /// <summary>Live progress for an action still running — a decoration of
    /// <see cref="Running"/>. Never persisted: progress describes the live run only,
    /// and a finished or recorded call has none.</summary>
    public Taldenix.Agent.Sdk.ToolProgress? Progress { get; init; }

    /// <summary>The call's display name, when one was recorded.</summary>
    public string? DisplayName { get; init; }

    /// <summary>
    /// Arguments are stored as a JSON value, so unparseable argument text is written as a JSON
    /// string.
    /// </summary>
    public string ToText() => System.Text.Json.JsonSerializer.Serialize(
        new Taldenix.Agent.Plugin.StoredToolCall(CallId, Name, ArgumentsElement(), DisplayName));
   /// <summary>
   /// Only the call id, name, arguments and display name come back; Running, Success and Progress
   /// take their defaults, so a decoded call reads as completed with unknown success. Text that
   /// cannot be read yields null rather than throwing.
   /// </summary>
   public static ChatToolCall? FromText(string text) => Taldenix.Agent.Plugin.ToolCallText.Read(text) is { } call
        ? new ChatToolCall(call.CallId, call.Name, call.ArgumentsOrEmpty.GetRawText()) { DisplayName = call.DisplayName }
        : null;

    /// <summary>
    /// Who the caption's bare noun attributes, from the tool name and display name.
    /// </summary>
    public string PersonName => Taldenix.Agent.Plugin.ToolCallText.PersonName(Name, DisplayName);

    /// <summary>
    /// The caption label for this call, from its name, display name and arguments.
    /// </summary>
    public string Label() => Taldenix.Agent.Plugin.ToolCallText.Label(Name, DisplayName, ArgumentsElement());

    /// <summary>
    /// The one stored argument chat panes may promote into an ordinary command
    /// line. Everything else stays under the collapsible tool-call row.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public string? MainArgument() => Taldenix.Agent.Plugin.ToolCallText.MainArgument(ArgumentsElement());

    /// <summary>The recorded argument text as a JSON value: the parsed arguments when
    /// they parse, or the text itself as a JSON string otherwise.</summary>
    private System.Text.Json.JsonElement ArgumentsElement()
    {
        // Arguments that are not valid JSON still need a JSON value for storage and labels, so a
        // parse failure falls back to the raw text as a JSON string rather than throwing.
        try { return System.Text.Json.JsonElement.Parse(Arguments); }
        catch (System.Text.Json.JsonException) { return System.Text.Json.JsonSerializer.SerializeToElement(Arguments); }
    }
}
