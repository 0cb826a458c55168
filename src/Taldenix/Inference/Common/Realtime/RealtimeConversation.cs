using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Common.Realtime;

/// <summary>
/// Content currently supported by the shared realtime conversation layer.
/// </summary>
[JsonPolymorphic(
    TypeDiscriminatorPropertyName = "type",
    UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization
)]
[JsonDerivedType(typeof(RealtimeTextContent), typeDiscriminator: "text")]
[JsonDerivedType(typeof(RealtimeAudioContent), typeDiscriminator: "audio")]
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Skip)]
public abstract record RealtimeContent;

/// <summary>
/// Text content shared by realtime providers.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RealtimeTextContent : RealtimeContent
{
    /// <summary>
    ///     Initializes a new instance of the <see cref="RealtimeTextContent" /> type.
    /// </summary>
    /// <param name="Text">Text payload for this content block.</param>
    public RealtimeTextContent(string Text) => this.Text = Text;

    /// <summary>
    ///     Gets text payload for this content block.
    /// </summary>
    [JsonRequired]
    public string Text { get; init; }
    /// <summary>
    /// Optional transcript or source label when provider exposes it.
    /// </summary>
    public string? Transcript { get; init; }

    /// <inheritdoc />
    public override string ToString() => "RealtimeTextContent { <content> }";

    /// <summary>
    ///     Deconstructs this content block into its text payload.
    /// </summary>
    /// <param name="Text">Text payload for this content block.</param>
    public void Deconstruct(out string Text) => Text = this.Text;
}

/// <summary>
/// Audio metadata content shared by realtime providers where available.
/// </summary>
/// <param name="Audio">Raw audio payload.</param>
/// <param name="Transcript">Optional transcript or source label when provider exposes it.</param>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RealtimeAudioContent(ReadOnlyMemory<byte>? Audio, string? Transcript = null) : RealtimeContent
{

    /// <summary>
    /// Optional transcript or source label when provider exposes it.
    /// </summary>
    public string? Transcript { get; init; } = Transcript;
    /// <summary>
    /// Raw audio payload. Provider adapters decide the expected encoding.
    /// </summary>
    [JsonRequired]
    public ReadOnlyMemory<byte>? Audio {
        // The getter returns the stored copy, so later writes to the buffer the caller passed in
        // never reach this record; the init path and the primary-constructor initializer both copy
        // for that reason.
        get;
        // Null stays null rather than becoming an empty buffer, so "no audio" and "zero-length
        // audio" remain distinct; a non-null value is copied into a fresh array.
        init => field = value is null ? null : (ReadOnlyMemory<byte>?)value.Value.ToArray();
    } = Audio is null ? null : (ReadOnlyMemory<byte>?)Audio.Value.ToArray();

    /// <inheritdoc />
    public override string ToString() => "RealtimeAudioContent { <content> }";
}

/// <summary>
/// Conversation item persisted or exchanged with a realtime session.
/// Provider adapters serialize the native payload for their API shape.
/// </summary>
[JsonPolymorphic(
    TypeDiscriminatorPropertyName = "type",
    UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization
)]
[JsonDerivedType(typeof(RealtimeMessageItem), typeDiscriminator: "message")]
[JsonDerivedType(typeof(RealtimeFunctionCallItem), typeDiscriminator: "function-call")]
[JsonDerivedType(typeof(RealtimeFunctionOutputItem), typeDiscriminator: "function-output")]
public abstract record RealtimeConversationItem
{
    /// <summary>
    ///     Initializes a new instance of the <see cref="RealtimeConversationItem" /> type.
    /// </summary>
    protected RealtimeConversationItem() { }
    
    /// <summary>
    ///     Gets provider item id.
    /// </summary>
    public string? Id { get; init; }
}

/// <summary>
/// Conversation item for user or assistant messages.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RealtimeMessageItem : RealtimeConversationItem
{

    /// <summary>
    ///     Initializes a new instance of the <see cref="RealtimeMessageItem" /> type.
    /// </summary>
    /// <param name="Role">Message role that produced this conversation item.</param>
    /// <param name="Content">Content blocks carried by this message item.</param>
    public RealtimeMessageItem(RealtimeMessageRole Role, IReadOnlyList<RealtimeContent> Content) {
        // The role goes through RealtimeData.Defined here and in the init accessor, so a value set
        // by construction, by a with-expression or by the JSON reader is checked the same way.
        this.Role = RealtimeData.Defined(Role);
        // Content is copied on the way in, so a list the caller keeps and mutates afterwards does
        // not change this item; the init accessor repeats the copy for with-expressions and
        // deserialization.
        this.Content = RealtimeData.Copy(Content);
    }

    /// <summary>
    ///     Gets message role that produced this conversation item.
    /// </summary>
    [JsonRequired]
    public RealtimeMessageRole Role { get; init => field = RealtimeData.Defined(value); }
    /// <summary>
    ///     Gets content blocks carried by this message item.
    /// </summary>
    [JsonRequired]
    public IReadOnlyList<RealtimeContent> Content { get; init => field = RealtimeData.Copy(value); }

    /// <inheritdoc />
    public override string ToString() => "RealtimeMessageItem { <item> }";

    /// <summary>
    ///     Deconstructs this message item into its role and content.
    /// </summary>
    /// <param name="Role">Message role that produced this conversation item.</param>
    /// <param name="Content">Content blocks carried by this message item.</param>
    public void Deconstruct(out RealtimeMessageRole Role, out IReadOnlyList<RealtimeContent> Content) {
        // Both values handed out are the stored ones, including the copied content list, so
        // deconstruction yields no reference into the caller's original list.
        Role = this.Role;
        Content = this.Content;
    }
}

/// <summary>
/// Conversation item representing a model request to execute a tool.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RealtimeFunctionCallItem : RealtimeConversationItem
{

    /// <summary>
    ///     Initializes a new instance of the <see cref="RealtimeFunctionCallItem" /> type.
    /// </summary>
    /// <param name="Name">Tool name requested by the model.</param>
    /// <param name="ArgumentsJson">Tool arguments as a JSON string.</param>
    /// <param name="CallId">Optional provider-issued function call identifier.</param>
    public RealtimeFunctionCallItem(string Name, string ArgumentsJson, string? CallId = null) {
        // Unlike the other item types, none of these three values is passed through RealtimeData,
        // so they are stored exactly as given.
        this.CallId = CallId;
        this.Name = Name;
        this.ArgumentsJson = ArgumentsJson;
    }

    /// <summary>
    ///     Gets optional provider-issued function call identifier.
    /// </summary>
    public string? CallId { get; init; }
    /// <summary>
    ///     Gets tool name requested by the model.
    /// </summary>
    [JsonRequired]
    public string Name { get; init; }
    /// <summary>
    ///     Gets tool arguments as a JSON string.
    /// </summary>
    [JsonRequired]
    public string ArgumentsJson { get; init; }

    /// <inheritdoc />
    public override string ToString() => "RealtimeFunctionCallItem { <item> }";

    /// <summary>
    ///     Deconstructs this function call item into its name, arguments and call identifier.
    /// </summary>
    /// <param name="Name">Tool name requested by the model.</param>
    /// <param name="ArgumentsJson">Tool arguments as a JSON string.</param>
    /// <param name="CallId">Optional provider-issued function call identifier.</param>
    public void Deconstruct(out string Name, out string ArgumentsJson, out string? CallId) {
        // The out-parameter order is Name, ArgumentsJson, CallId, matching the constructor, so
        // positional patterns read the same as construction.
        Name = this.Name;
        ArgumentsJson = this.ArgumentsJson;
        CallId = this.CallId;
    }
}

/// <summary>
/// Conversation item representing the result for a prior function call.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RealtimeFunctionOutputItem : RealtimeConversationItem
{

    /// <summary>
    ///     Initializes a new instance of the <see cref="RealtimeFunctionOutputItem" /> type.
    /// </summary>
    /// <param name="CallId">Identifier of the function call that produced this output.</param>
    /// <param name="Output">Output payload to attach to the function call.</param>
    public RealtimeFunctionOutputItem(string CallId, LlmToolOutput Output) {
        // The call identifier goes through RealtimeData.Identity, and the init accessor applies
        // the same call, so a with-expression or the JSON reader meets the same rule as this
        // constructor.
        this.CallId = RealtimeData.Identity(CallId);
        // Output goes through RealtimeData.Required, both here and in the init accessor, so every
        // path that sets it applies that rule.
        this.Output = RealtimeData.Required(Output);
    }

    /// <summary>
    ///     Gets identifier of the function call that produced this output.
    /// </summary>
    [JsonRequired]
    public string CallId { get; init => field = RealtimeData.Identity(value); }
    /// <summary>
    ///     Gets output payload to attach to the function call.
    /// </summary>
    [JsonRequired]
    public LlmToolOutput Output { get; init => field = RealtimeData.Required(value); }

    /// <inheritdoc />
    public override string ToString() => "RealtimeFunctionOutputItem { <item> }";

    /// <summary>
    ///     Deconstructs this function output item into its call identifier and output.
    /// </summary>
    /// <param name="CallId">Identifier of the function call that produced this output.</param>
    /// <param name="Output">Output payload to attach to the function call.</param>
    public void Deconstruct(out string CallId, out LlmToolOutput Output) {
        // The order is CallId then Output, matching the constructor parameters.
        CallId = this.CallId;
        Output = this.Output;
    }
}
