using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class LlmAgentCallerJson
{
    internal static JsonTypeInfo? RuntimeMetadata(Type type, JsonSerializerOptions options) =>
        type == typeof(LlmAgentCallerServices)
            ? JsonMetadataServices.CreateValueInfo<LlmAgentCallerServices>(options,
                new CallerAuthorityConverter<LlmAgentCallerServices>())
            : type == typeof(ILlmAgentPermissionSelector)
            ? JsonMetadataServices.CreateValueInfo<ILlmAgentPermissionSelector>(options,
                new CallerAuthorityConverter<ILlmAgentPermissionSelector>())
            : type == typeof(ILlmAgentTextFileReader)
            ? JsonMetadataServices.CreateValueInfo<ILlmAgentTextFileReader>(options,
                new CallerAuthorityConverter<ILlmAgentTextFileReader>())
            : type == typeof(ILlmAgentTextFileWriter)
            ? JsonMetadataServices.CreateValueInfo<ILlmAgentTextFileWriter>(options,
                new CallerAuthorityConverter<ILlmAgentTextFileWriter>())
            : type == typeof(ILlmAgentTerminalFactory)
            ? JsonMetadataServices.CreateValueInfo<ILlmAgentTerminalFactory>(options,
                new CallerAuthorityConverter<ILlmAgentTerminalFactory>())
            : type == typeof(ILlmAgentTerminal)
            ? JsonMetadataServices.CreateValueInfo<ILlmAgentTerminal>(options,
                new CallerAuthorityConverter<ILlmAgentTerminal>())
            : type == typeof(ILlmAgentShellExecutor)
            ? JsonMetadataServices.CreateValueInfo<ILlmAgentShellExecutor>(options,
                new CallerAuthorityConverter<ILlmAgentShellExecutor>())
            : null;
}

internal sealed class CallerAuthorityConverter<T> : JsonConverter<T?> where T : class
{
    public override bool HandleNull => true;
    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.Null)
        {
            throw new NotSupportedException("Live caller authority cannot be deserialized.");
        }
        return null;
    }
    public override void Write(Utf8JsonWriter writer, T? value, JsonSerializerOptions options)
    {
        if (value is not null)
        {
            throw new NotSupportedException("Live caller authority cannot be serialized.");
        }
        writer.WriteNullValue();
    }
}

internal sealed class CallerEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.Number
            || !reader.TryGetInt32(out var value))
        {
            throw new JsonException("Caller enum data must be a defined integer.");
        }
        var result = (T)Enum.ToObject(typeof(T), value);
        if (!Enum.IsDefined(result))
        {
            throw new JsonException("Unknown caller enum value.");
        }
        return result;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        if (!Enum.IsDefined(value))
        {
            throw new JsonException("Unknown caller enum value.");
        }
        writer.WriteNumberValue(Convert.ToInt32(value, CultureInfo.InvariantCulture));
    }
}

internal sealed class LlmAgentContextJsonConverter : JsonConverter<LlmAgentContext?>
{
    public override LlmAgentContext? Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(nameof(LlmAgentContext.FormatVersion),
                out var formatElement)
            || formatElement.ValueKind != JsonValueKind.Number
            || !formatElement.TryGetInt32(out var formatVersion))
        {
            throw new JsonException("A captured context requires an explicit supported format version.");
        }
        var observed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var member in root.EnumerateObject())
        {
            if (!observed.Add(member.Name))
            {
                throw new JsonException("Captured context members cannot be ambiguous.");
            }
        }
        try
        {
        LlmAgentContext result = formatVersion switch
        {
            2 => Upgrade(JsonSerializer.Deserialize(root, options.GetTypeInfo<LegacyAgentContext>())!),
            3 => ReadCurrent(JsonSerializer.Deserialize(root, options.GetTypeInfo<AgentContextFormat3>())!),
            _ => throw new JsonException("The captured context format is unsupported.")
        };
            return Validate(result);
        }
        catch (ArgumentException exception)
        {
            throw new JsonException("The captured context contains invalid portable data.",
                exception);
        }
    }

    public override void Write(Utf8JsonWriter writer, LlmAgentContext? value,
        JsonSerializerOptions options)
    {
        try
        {
            value = Validate(value);
        }
        catch (ArgumentException exception)
        {
            throw new JsonException("The captured context contains invalid portable data.",
                exception);
        }
        JsonSerializer.Serialize(writer, new AgentContextFormat3
        {
            FormatVersion = 3,
            Revision = value!.Revision,
            Entries = value.Entries,
            SelectedResources = value.SelectedResources,
            ResourceSelectionVersion = value.ResourceSelectionVersion
        }, options.GetTypeInfo<AgentContextFormat3>());
    }

    private static LlmAgentContext ReadCurrent(AgentContextFormat3 value) => new()
    {
        FormatVersion = value.FormatVersion,
        Revision = value.Revision,
        Entries = Required(value.Entries),
        SelectedResources = Required(value.SelectedResources),
        ResourceSelectionVersion = value.ResourceSelectionVersion
    };

    private static LlmAgentContext Upgrade(LegacyAgentContext value) => new()
    {
        FormatVersion = 3,
        Revision = value.Revision,
        Entries = Array.AsReadOnly(Required(value.Entries).Select(entry =>
        {
            Required(entry);
            var message = Required(entry.Message);
            return new LlmAgentContextEntry(entry.Id, entry.TurnId, new LlmChatMessage(message.Role,
                message.Content)
            {
                ContinuationState = message.ContinuationState,
                OmittedAttachments = Required(message.OmittedAttachments),
                Attachments = Array.AsReadOnly(Required(message.Attachments).Select(attachment =>
                {
                    Required(attachment);
                    return Enum.IsDefined(attachment.Kind)
                        ? new LlmAttachment
                        {
                            Kind = attachment.Kind,
                            FileName = attachment.FileName,
                            MediaType = attachment.MediaType,
                            Data = attachment.Data.ToArray()
                        }
                        : throw new JsonException("Unknown legacy binary attachment kind.");
                }).ToArray()),
                ToolCalls = Array.AsReadOnly(Required(message.ToolCalls).Select(call =>
                {
                    Required(call);
                    return new LlmToolCall(call.Id, call.Name, call.ArgumentsJson);
                }).ToArray()),
                ToolResults = Array.AsReadOnly(Required(message.ToolResults).Select(result =>
                {
                    Required(result);
                    var output = Required(result.Output);
                    return new LlmToolResult(result.ToolCallId, new LlmToolOutput
                    {
                        IsError = output.IsError,
                        StructuredContent = output.StructuredContent?.Clone(),
                        Parts = Array.AsReadOnly(Required(output.Parts).Select(ConvertPart).ToArray())
                    });
                }).ToArray())
            });
        }).ToArray()),
        SelectedResources = Array.Empty<InferenceResourceReference>(),
        ResourceSelectionVersion = null
    };

    private static LlmToolOutputPart ConvertPart(LegacyToolOutputPart part) => Required(part) switch
    {
        LegacyToolOutputText { Text: var text } => new LlmToolOutputText(text),
        LegacyToolOutputBinary { Kind: var kind, MediaType: var mediaType, Data: var data,
            FileName: var fileName } when Enum.IsDefined(kind) =>
            new LlmToolOutputBinary(kind, mediaType, data.ToArray(), fileName),
        LegacyToolOutputResource { Uri: var uri, Name: var name, MediaType: var mediaType,
            Text: var text, Data: var data } =>
            new LlmToolOutputResource(uri)
            {
                Name = name,
                MediaType = mediaType,
                Text = text,
                Data = data?.ToArray()
            },
        _ => throw new JsonException("Unknown legacy tool output kind.")
    };

    private static LlmAgentContext Validate(LlmAgentContext? context) =>
        context!.FormatVersion == 3
            ? ManagedAgentContext.ValidatePortable(context)
            : throw new JsonException("Only format 3 can be emitted.");

    private static T Required<T>(T? value) where T : class =>
        value ?? throw new JsonException("Captured context data cannot be null.");
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record LegacyAgentContext
{
    [JsonRequired]
    public int FormatVersion { get; init; }
    public long Revision { get; init; }
    public IReadOnlyList<LegacyContextEntry> Entries { get; init; } = Array.Empty<LegacyContextEntry>();
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record AgentContextFormat3
{
    [JsonRequired]
    public int FormatVersion { get; init; } = 3;
    public long Revision { get; init; }
    public IReadOnlyList<LlmAgentContextEntry> Entries { get; init; } =
        Array.Empty<LlmAgentContextEntry>();
    [JsonRequired]
    public IReadOnlyList<InferenceResourceReference> SelectedResources { get; init; } =
        Array.Empty<InferenceResourceReference>();
    public InferenceResourceSelectionVersion? ResourceSelectionVersion { get; init; }
}
