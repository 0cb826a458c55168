using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
///     A chat message exchanged between an agent and a model.
/// </summary>
/// <remarks>
///     <para>
///         A message may carry multimodal <see cref="Attachments">attachments</see> (uploaded images, files,
///         PDFs, etc.) alongside its text <see cref="Content" />. Not every provider can represent every
///         attachment — the provider <i>pre-filters</i> <see cref="Attachments"/> to what it can wire, drops
///         the rest, and records the drops in <see cref="OmittedAttachments"/>, which surface on the
///         response. (The text variants <see cref="LlmTextFile"/> and <see cref="LlmTextFileReference"/>
///         cannot be dropped: the core inlines them into a <see cref="LlmTextPart"/>, so every provider
///         receives their text. See <see cref="PreFilterAttachments"/>.)
///     </para>
///     <para>
///         Because <see cref="Attachments"/> is a property (unlike the constructor-only fields
///         above), code that needs to <i>derive</i> the next request's user message from a
///         response's user message with some content stripped — e.g. shell continuation evicting
///         file contents that a later shell result superseded — must construct via
///         <c>with { Attachments = … }</c> to keep every field, metadata included.
///     </para>
/// </remarks>
public sealed record LlmChatMessage(string Role, string Content)
{
    /// <summary>
    ///     For provider continuation state attached to an assistant message, such as an OpenAI
    ///     Responses <c>previous_response_id</c>. Only meaningful on assistant messages.
    /// </summary>
    public LlmContinuationState? ContinuationState { get; init; }

    /// <summary>
    ///     Attachments this message <i>carried but the provider could not translate</i> — the wire
    ///     <see cref="Attachments"/>
    ///     were pre-filtered down to what the provider implements — each with a concise reason. Empty when
    ///     nothing was dropped. See <see cref="PreFilterAttachments"/> for the documented contract: a
    ///     provider that understands an attachment type but is going to leave it out records the drop
    ///     here rather than dropping it silently.
    /// </summary>
    public IReadOnlyList<LlmOmittedAttachment> OmittedAttachments { get; init; } = [];

    /// <summary>
    ///     Multimodal attachments carried by this message — file uploads such as [images](https://platform.openai.com/docs/guides/images-vision?api-mode=chat),
    ///     [files/PDFs](https://platform.openai.com/docs/guides/pdf-files?api-mode=chat), and the like.
    /// </summary>
    [JsonConverter(typeof(OpenPolymorphicListConverter<LlmMessageAttachment, LlmMessageAttachmentUnrecognized>))]
    public IReadOnlyList<LlmMessageAttachment> Attachments { get; init; } = [];

    /// <summary>
    ///     Agent-executed client tools requested by this assistant turn.
    ///     Only meaningful on assistant messages; agent frameworks execute these calls in the client.
    /// </summary>
    [JsonConverter(typeof(OpenPolymorphicListConverter<LlmClientToolCall, LlmClientToolCallUnrecognized>))]
    public IReadOnlyList<LlmClientToolCall> ToolCalls { get; init; } = [];

    /// <summary>
    ///     Results from client tools, submitted back to the model on a subsequent request.
    ///     Only meaningful on non-assistant messages.
    /// </summary>
    [JsonConverter(typeof(OpenPolymorphicListConverter<LlmClientToolResult, LlmClientToolResultUnrecognized>))]
    public IReadOnlyList<LlmClientToolResult> ToolResults { get; init; } = [];

    /// <summary>Provider-shaped fields the SDK does not model explicitly.</summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
