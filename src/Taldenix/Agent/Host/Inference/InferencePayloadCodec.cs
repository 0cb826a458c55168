/*
 * Converts chat messages, agent contexts and omitted-attachment lists to and from JSON payloads,
 * each tagged with a kind and a version. Encoding stamps the current version for the kind.
 * Decoding first checks through Require that the kind is accepted and the format is current or
 * readable. It then upgrades version 2 message or context JSON before deserializing. Settled
 * encoding moves concrete attachments and binary or resource tool output out of a message into
 * omitted-attachment records, while live context encoding serializes the context unchanged.
 */
using System.Collections.Frozen;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Inference;

public sealed class InferencePayloadCodec : IInferencePayloadCodec
{
    public const string ChatMessageKind = "inference.chat-message";
    public const string AgentContextKind = "inference.agent-context";
    public const string LiveAgentContextKind = "inference.live-agent-context";
    public const string OmittedAttachmentsKind = "inference.omitted-attachments";
    public const string AgentSessionConfigurationKind = "inference.agent-session-configuration";
    public const string AgentResourcesKind = "inference.agent-resources";

    /// <summary>
    /// Newest version per kind; every Encode method stamps its payload with the entry for its kind,
    /// so raising a number here changes what is written.
    /// </summary>
    private static readonly FrozenDictionary<string, InferencePayloadFormat> Current = new[]
    {
        new InferencePayloadFormat(ChatMessageKind, 3),
        new InferencePayloadFormat(AgentContextKind, 3),
        new InferencePayloadFormat(LiveAgentContextKind, 3),
        new InferencePayloadFormat(OmittedAttachmentsKind, 1),
        new InferencePayloadFormat(AgentSessionConfigurationKind, 1),
        new InferencePayloadFormat(AgentResourcesKind, 1)
    }.ToFrozenDictionary(format => format.Kind, StringComparer.Ordinal);

    /// <summary>
    /// Older formats still accepted on read: only version 2 of the message and context kinds, which
    /// DecodeMessage and DecodeContext upgrade. Version 2 of any other kind fails CanDecode.
    /// </summary>
    private static readonly FrozenSet<InferencePayloadFormat> Readable = new[]
    {
        new InferencePayloadFormat(ChatMessageKind, 2),
        new InferencePayloadFormat(AgentContextKind, 2),
        new InferencePayloadFormat(LiveAgentContextKind, 2)
    }.ToFrozenSet();

    public InferencePayloadFormat CurrentFormat(string kind)
    {
        ArgumentNullException.ThrowIfNull(kind);
        return Current.TryGetValue(kind, out InferencePayloadFormat format) ? format
            : throw new ArgumentException($"No Inference payload kind '{kind}' is defined.", nameof(kind));
    }
    public bool CanDecode(InferencePayloadFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);
        // True when the format equals the current entry for its kind or appears in Readable, and
        // false for a null Kind. For example, chat message 3 and 2 pass, but chat message 1 and
        // omitted attachments 2 do not.
        return format.Kind is { } kind && ((Current.TryGetValue(kind, out InferencePayloadFormat current) && current == format) || Readable.Contains(format));
    }

    /// <summary>
    /// Settles first, so the stored bytes hold no concrete attachments or binary tool output.
    /// </summary>
    public InferencePayload EncodeSettledMessage(LlmChatMessage message) => new(Current[ChatMessageKind], JsonSerializer.SerializeToUtf8Bytes(Settle(message)));
    public LlmChatMessage DecodeMessage(InferencePayload payload)
    {
        Require(payload, ChatMessageKind);
        // Version 2 JSON lacks the type fields the polymorphic lists need, so it is parsed into a
        // node tree and tagged first; version 3 bytes are read directly.
        LlmChatMessage? message = payload.Format.Version == 2
            ? JsonSerializer.Deserialize<LlmChatMessage>(TagFormat2Message(JsonNode.Parse(payload.Content.Span))!)
            : JsonSerializer.Deserialize<LlmChatMessage>(payload.Content.Span);
        return message ?? throw new InvalidDataException("The stored conversation contains a null message.");
    }
    public InferencePayload EncodeSettledContext(LlmAgentContext context)
    {
        ArgumentNullException.ThrowIfNull(context); ArgumentNullException.ThrowIfNull(context.Entries);
        // Each message goes through a full encode and decode, which also runs Settle, so stored
        // contexts drop attachments just as settled messages do.
        LlmAgentContext settled = context with
        {
            Entries = context.Entries.Select(entry =>
            {
                ArgumentNullException.ThrowIfNull(entry);
                // The portable DTOs settle to the concrete LLM DTO shape before
                // serialization. JSON polymorphism cannot resolve the abstract
                // base types directly.
                return entry with
                {
                    Message = DecodeMessage(EncodeSettledMessage(entry.Message))
                };
            }).ToArray()
        };
        return new InferencePayload(Current[AgentContextKind], JsonSerializer.SerializeToUtf8Bytes(settled));
    }
    public InferencePayload EncodeLiveContext(LlmAgentContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Messages are not settled here, so attachments and tool output parts are written as they
        // are.
        return new InferencePayload(Current[LiveAgentContextKind], JsonSerializer.SerializeToUtf8Bytes(context));
    }

    public LlmAgentContext DecodeContext(InferencePayload payload)
    {
        // Both context kinds decode alike; the kind only selects which current version CanDecode
        // compares against.
        Require(payload, AgentContextKind, LiveAgentContextKind);
        LlmAgentContext? context = payload.Format.Version == 2
            ? JsonSerializer.Deserialize<LlmAgentContext>(UpgradeFormat2Context(
                JsonNode.Parse(payload.Content.Span), payload.Format))
            : JsonSerializer.Deserialize<LlmAgentContext>(payload.Content.Span);
        if (context is null)
            throw new InvalidDataException("A stored context cannot be null.");
        // After any upgrade the body must declare format 3 and hold an entries list whose entries
        // and messages are all present. A body missing Entries arrives here with Entries null and
        // is rejected.
        if (context.FormatVersion is not 3 || context.Entries is null ||
            context.Entries.Any(entry => entry?.Message is null))
            throw new InvalidDataException($"A {payload.Format.Kind}/{payload.Format.Version} payload does not hold a readable context.");
        return context;
    }

    public InferencePayload EncodeOmittedAttachments(
        IReadOnlyList<LlmOmittedAttachment> omitted)
    {
        ArgumentNullException.ThrowIfNull(omitted);
        LlmOmittedAttachment[] values = omitted.ToArray();
        foreach (LlmOmittedAttachment item in values)
            ArgumentNullException.ThrowIfNull(item, nameof(omitted));
        return new InferencePayload(Current[OmittedAttachmentsKind],
            JsonSerializer.SerializeToUtf8Bytes(values));
    }

    public IReadOnlyList<LlmOmittedAttachment> DecodeOmittedAttachments(InferencePayload payload)
    { Require(payload, OmittedAttachmentsKind);
        // A JSON null body throws instead of yielding an empty list.
        return Array.AsReadOnly(JsonSerializer.Deserialize<LlmOmittedAttachment[]>(payload.Content.Span)
            ?? throw new InvalidDataException("Stored omitted attachments cannot be null.")); }

    /// <summary>
    /// Collapses every non-image kind to Document, so settled attachment kinds are only Image or
    /// Document.
    /// </summary>
    public static LlmBinaryKind SettledAttachmentKind(LlmBinaryKind kind) => kind == LlmBinaryKind.Image
        ? LlmBinaryKind.Image
        : LlmBinaryKind.Document;

    private void Require(InferencePayload payload, params string[] kinds)
    {
        ArgumentNullException.ThrowIfNull(payload); ArgumentNullException.ThrowIfNull(payload.Format);
        // CanDecode checks the version and the kinds list checks the kind, so a readable format of
        // the wrong kind, such as a chat message passed to DecodeContext, still throws.
        if (!CanDecode(payload.Format) || !kinds.Contains(payload.Format.Kind, StringComparer.Ordinal))
            throw new InferencePayloadFormatException(payload.Format);
    }

    private static JsonNode TagFormat2Message(JsonNode? message)
    {
        static void Tag(JsonObject @object, string list, string type)
        {
            if (@object[list] is not JsonArray array) return;
            foreach (JsonObject item in array.OfType<JsonObject>())
                if (!item.ContainsKey("type")) item.Insert(0, "type", type);
        }
        if (message is not JsonObject value) return message!;
        Tag(value, "ToolCalls", "function");
        Tag(value, "ToolResults", "function");
        Tag(value, "Attachments", "binary");
        return value;
    }

    private static JsonNode UpgradeFormat2Context(JsonNode? context, InferencePayloadFormat payload)
    {
        if (context is not JsonObject value) return context!;
        // A missing or non-integer FormatVersion leaves version null and fails the version 2 check
        // below.
        int? version = value["FormatVersion"] is JsonValue known && known.TryGetValue<int>(out int v)
            ? v : null;
        if (version is 3) return value;
        if (version is not 2)
            throw new InvalidDataException($"A {payload.Kind}/{payload.Version} payload does not hold a format 2 context.");
        value["FormatVersion"] = 3;
        // Format 3 expects a SelectedResources list; an absent one becomes empty rather than null.
        if (!value.ContainsKey("SelectedResources")) value["SelectedResources"] = new JsonArray();
        if (value["Entries"] is not JsonArray entries) return value;
        // Tagging mutates each message object in place, so its return value is not needed;
        // non-object entries are skipped.
        foreach (JsonObject entry in entries.OfType<JsonObject>())
            TagFormat2Message(entry["Message"]);
        return value;
    }

    // Context timestamps and Thinking channels remain because they are readable
    // world state and addressable parent conversation evidence.
    private static LlmChatMessage Settle(LlmChatMessage message)
    {
        ArgumentNullException.ThrowIfNull(message); ArgumentException.ThrowIfNullOrWhiteSpace(message.Role);
        ArgumentNullException.ThrowIfNull(message.Content);
        List<LlmOmittedAttachment> omitted = [.. message.OmittedAttachments];
        // Each concrete LlmAttachment becomes a record holding its position in the original
        // Attachments list and no tool call id. For example, [photo image, X non-concrete, report
        // pdf] gives (Image, photo, 0) and (Document, report, 2), and only X stays attached.
        omitted.AddRange(message.Attachments.Select((attachment, index) =>
            attachment is LlmAttachment concrete
                ? new LlmOmittedAttachment(SettledAttachmentKind(concrete.Kind), concrete.FileName, index, null)
                : null).OfType<LlmOmittedAttachment>());
        LlmMessageAttachment[] attachments = [.. message.Attachments.Where(attachment =>
            attachment is not LlmAttachment)];
        LlmClientToolResult[] results = [.. message.ToolResults.Select(item =>
        {
            if (item is not LlmToolResult concrete) return item;
            List<LlmToolOutputPart> parts = [];
            for (int index = 0; index < concrete.Output.Parts.Count; index++)
            {
                LlmToolOutputPart part = concrete.Output.Parts[index];
                // Binary parts are removed and recorded with their index among the original parts
                // and the owning tool call id. For example, [text, image p.png, text] keeps both
                // texts and records (kind, p.png, 1, call id).
                if (part is LlmToolOutputBinary binary)
                {
                    omitted.Add(new LlmOmittedAttachment(binary.Kind,
                        binary.FileName ?? "attachment", index, concrete.ToolCallId));
                    continue;
                }
                // Resource parts are removed only when they carry a BodyKind, labelled by name or
                // else URI; others stay in the output.
                if (part is LlmToolOutputResource { BodyKind: { } bodyKind } resource)
                {
                    omitted.Add(new LlmOmittedAttachment(bodyKind, resource.Name ?? resource.Uri,
                        index, concrete.ToolCallId));
                    continue;
                }
                parts.Add(part);
            }
            return concrete with { Output = concrete.Output with { Parts = parts } };
        })];
        // Distinct drops repeated records under the omitted attachment type's own equality.
        return message with { Attachments = attachments, ToolResults = results,
            OmittedAttachments = omitted.Distinct().ToArray() };
    }
}
