/*
 * Turns an agent tool result, or a presentation projection of one, into versioned JSON plus a
 * SHA-256 fingerprint, and turns that JSON back into objects. Pack flattens each content part into
 * a uniform Part record. Fingerprint hashes that packed form, raw bytes included. OmitBytes then
 * strips the byte payloads before serialization and lists each removed payload by path and length.
 * Unpack reverses Pack after checking the version, so byte payloads come back empty and callers
 * learn from the returned omissions what was dropped.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Encodes one format-v1 tool result into canonical JSON with a content fingerprint and decodes that representation.
/// </summary>
public static class ToolResultCodec
{
    /// <summary>
    /// Named float literals let a priority such as NaN or Infinity serialize as a string instead of
    /// throwing. Hashing and storage share these options, so both use one number format.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };
    private sealed record Payload(int Version, bool Failed, JsonValue? StructuredContent, JsonValue? Details, Part[] Content, ToolContentOmission[] Omitted);
    private sealed record ProjectionPayload(Payload Content, ToolContentIssue[] Issues);
    private sealed record Part(
        string Kind,
        ToolContentAudience Audience,
        double? Priority,
        DateTimeOffset? LastModified,
        JsonValue? Metadata,
        string? Text = null,
        ToolBinaryKind? BinaryKind = null,
        string? MediaType = null,
        byte[]? Data = null,
        string? FileName = null,
        ToolResourceReference? Resource = null,
        string? BodyKind = null);
    /// <summary>
    /// Keeps an undefined JsonElement, stored with a null Json, apart from an absent one, where the
    /// whole JsonValue is null. A default JsonElement has no raw text that could be stored.
    /// </summary>
    private sealed record JsonValue(bool Undefined, string? Json)
    {
        internal static JsonValue? From(JsonElement? value) =>
            value is { } present ? new(present.ValueKind == JsonValueKind.Undefined, present.ValueKind == JsonValueKind.Undefined ? null : present.GetRawText()) : null;
        /// <summary>
        /// Undefined yields default(JsonElement); otherwise the stored raw text is parsed into a
        /// fresh element.
        /// </summary>
        internal JsonElement Value() => Undefined ? default : JsonElement.Parse(Json!);
    }

    public static (string Json, string Fingerprint) Encode(AgentToolResult result)
    {
        var payload = Pack(ToolResultData.Capture(result));
        // The hash is taken before OmitBytes, so it covers every byte payload even though the
        // stored JSON lacks them. Decoding and re-encoding the stored JSON therefore gives a
        // different fingerprint whenever any payload had bytes.
        var fingerprint = Fingerprint(payload);
        return (JsonSerializer.Serialize(OmitBytes(payload), Options), fingerprint);
    }

    /// <summary>
    /// A JSON literal null deserializes to null and is rejected here; Unpack then checks the
    /// version.
    /// </summary>
    public static (AgentToolResult Result, IReadOnlyList<ToolContentOmission> Omissions) Decode(string json) =>
        Unpack(JsonSerializer.Deserialize<Payload>(json, Options) ?? throw new InvalidDataException("Null stored tool result."));

    /// <summary>
    /// Encodes a presentation-only Tool Result projection.
    /// The projection fingerprint additionally covers typed Content Issues, while omitted bytes are represented by exact path+length metadata.
    /// </summary>
    public static (string Json, string Fingerprint) EncodeProjection(ToolResultProjection projection)
    {
        ArgumentNullException.ThrowIfNull(projection);
        ArgumentNullException.ThrowIfNull(projection.Issues);
        // Each issue is validated, then copied with an empty with-expression, so the stored array
        // holds new instances rather than the caller's.
        var issues = projection.Issues.Select(issue =>
        {
            ArgumentNullException.ThrowIfNull(issue);
            ArgumentException.ThrowIfNullOrWhiteSpace(issue.Location);
            ArgumentNullException.ThrowIfNull(issue.Message);
            if (!Enum.IsDefined(issue.Reason))
                throw new ArgumentException("Unknown tool-content limitation.", nameof(projection));
            return issue with { };
        }).ToArray();
        // A projection has no failure flag, so it is captured as a non-failed result built only
        // from its content and structured content.
        var capture = ToolResultData.Capture(new AgentToolResult(projection.Content, false, projection.StructuredContent));
        var payload = Pack(capture);
        var projectionPayload = new ProjectionPayload(payload, issues);
        // The fingerprint sees the issues and the packed payload with its bytes, while the
        // serialized form swaps in the byte-free content.
        return (JsonSerializer.Serialize(projectionPayload with { Content = OmitBytes(payload) }, Options), Fingerprint(projectionPayload));
    }

    /// <summary>Decodes a projection and its omission metadata.</summary>
    public static (ToolResultProjection Projection, IReadOnlyList<ToolContentOmission> Omissions) DecodeProjection(string json)
    {
        var payload = JsonSerializer.Deserialize<ProjectionPayload>(json, Options) ?? throw new InvalidDataException("Null stored tool projection.");
        var (capture, omissions) = Unpack(payload.Content);
        return (new(capture.Content, capture.StructuredContent, Array.AsReadOnly(payload.Issues)), omissions);
    }

    /// <summary>
    /// The hash is SHA-256 of the UTF-8 JSON, written as 64 lowercase hex characters.
    /// </summary>
    private static string Fingerprint<T>(T payload) =>
        Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(payload, Options)));

    /// <summary>
    /// Each part becomes a Part tagged text, binary or resource. Resource bodies are tagged text or
    /// bytes and reuse the Text and Data fields. Omitted starts empty and is filled only by
    /// OmitBytes.
    /// </summary>
    private static Payload Pack(AgentToolResult result) =>
        new(1, result.Failed, JsonValue.From(result.StructuredContent), JsonValue.From(result.Details), result.Content.Select(part => part switch
        {
            ToolTextContent text => new Part("text", text.Audience, text.Priority, text.LastModified, JsonValue.From(text.Metadata), Text: text.Text),
            ToolBinaryContent binary => new Part("binary", binary.Audience, binary.Priority, binary.LastModified, JsonValue.From(binary.Metadata), BinaryKind: binary.Kind, MediaType: binary.MediaType, Data: binary.Data.ToArray(), FileName: binary.FileName),
            ToolResourceContent resource => new Part("resource", resource.Audience, resource.Priority, resource.LastModified, JsonValue.From(resource.Metadata), Resource: resource.Resource, BodyKind: resource.Body is ToolResourceText ? "text" : resource.Body is ToolResourceBytes ? "bytes" : throw new InvalidDataException("Unknown resource body."), Text: (resource.Body as ToolResourceText)?.Text, Data: (resource.Body as ToolResourceBytes)?.Data.ToArray()),
            _ => throw new InvalidDataException("Unknown tool content.")
        }).ToArray(), []);

    private static Payload OmitBytes(Payload payload)
    {
        var omitted = new List<ToolContentOmission>();
        // The Select appends to omitted as a side effect, so the list is complete only after
        // ToArray runs.
        var content = payload.Content.Select((part, index) =>
        {
            var bytes = part.Data;
            if (bytes is not { Length: > 0 })
                return part;
            // For example, a binary part at index 2 holding 10 bytes is recorded as
            // Content[2].Data with length 10. A resource with bytes at index 0 is recorded as
            // Content[0].Body. Null or empty Data is left untouched.
            omitted.Add(new($"Content[{index}]{(part.Kind == "resource" ? ".Body" : ".Data")}", bytes.LongLength));
            return part with { Data = [] };
        }).ToArray();
        return payload with { Content = content, Omitted = omitted.ToArray() };
    }

    private static (AgentToolResult Result, IReadOnlyList<ToolContentOmission> Omissions) Unpack(Payload payload)
    {
        // Pack always writes version 1, and nothing else is accepted.
        if (payload.Version != 1)
            throw new InvalidDataException("Unknown stored tool-result format.");
        // Each part is first rebuilt from its kind tag, then the with-expression restores the
        // fields that every kind shares.
        var result = new AgentToolResult(Array.AsReadOnly(payload.Content.Select(part => (ToolContent)(part.Kind switch
        {
            "text" => new ToolTextContent(part.Text!),
            "binary" => new ToolBinaryContent(part.BinaryKind!.Value, part.MediaType!, part.Data!, part.FileName),
            "resource" => new ToolResourceContent(part.Resource!, part.BodyKind switch
            {
                "text" => new ToolResourceText(part.Text!),
                "bytes" => new ToolResourceBytes(part.Data!),
                null => null!,
                _ => throw new InvalidDataException("Unknown stored resource body.")
            }),
            _ => throw new InvalidDataException("Unknown stored tool content.")
        }) with
        {
            Audience = part.Audience, Priority = part.Priority, LastModified = part.LastModified, Metadata = part.Metadata?.Value()
        }).ToArray()), payload.Failed, payload.StructuredContent?.Value(), payload.Details?.Value());
        // The omissions are returned as stored, telling callers which Data fields came back empty.
        return (result, Array.AsReadOnly(payload.Omitted));
    }
}
