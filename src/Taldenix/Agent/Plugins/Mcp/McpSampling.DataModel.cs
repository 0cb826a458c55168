/*
 * Turns the JSON params of an MCP sampling/createMessage request into chat messages, tool
 * definitions and a tool choice. Anything malformed or unsupported is refused with a JSON-RPC
 * -32602 error. While walking the messages, Parse writes a readable transcript for the operator,
 * cut down by Bound, and records whether images or tool history appeared. Requirements and Accepts
 * use those two flags, plus the tool list, to describe and check what a model must support.
 * Accepts first defers to McpSampling.Usable.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// Decodes a <c>sampling/createMessage</c> request, and validates whether the
/// session's model can carry it.
/// </summary>
internal sealed record McpSamplingRequest(
    IReadOnlyList<LlmChatMessage> Messages,
    string? SystemPrompt,
    int MaxTokens,
    double? Temperature,
    IReadOnlyList<LlmToolDefinition> Tools,
    LlmToolChoice? ToolChoice,
    bool HasImages,
    bool HasToolHistory,
    string Preferences,
    string Display)
{
    /// <summary>
    /// Counted in UTF-16 chars. Bound keeps this many and then appends a marker, so a cut
    /// transcript runs a little past the limit.
    /// </summary>
    private const int DisplayLimit = 8000;

    /// <summary>
    /// What the request needs of a model, in words the confirmation can carry,
    /// in a stable order.
    /// </summary>
    internal string Requirements
    {
        get
        {
            // Text is always listed, and images come before tools. For example, a request with one
            // tool and no images yields "text, tools".
            List<string> needed = ["text"];
            if (HasImages)
            {
                needed.Add("images");
            }

            // A conversation that replays tool_use or tool_result blocks needs tool support even
            // when it defines no tools.
            if (Tools.Count != 0 || HasToolHistory)
            {
                needed.Add("tools");
            }

            return string.Join(", ", needed);
        }
    }

    /// <summary>
    /// Whether a completion may be charged to <paramref name="choice"/>.
    /// </summary>
    internal bool Accepts(ModelChoice choice)
    {
        // A choice that McpSampling.Usable rejects is refused before its capabilities are
        // consulted.
        if (!McpSampling.Usable(choice))
        {
            return false;
        }

        // Capabilities may be null. Null never equals Unsupported, so a choice without
        // capabilities passes both checks below.
        LlmProviderCapabilities? capabilities = choice.Capabilities;
        // Only an explicit Unsupported refuses images. An unknown or any other support value lets
        // them through.
        if (HasImages && capabilities?.SupportsPromptImages == InferenceSupport.Unsupported)
        {
            return false;
        }

        // Since && binds tighter than ||, this reads: no tools and no tool history, or tool
        // handoff is not marked Unsupported.
        return Tools.Count == 0 && !HasToolHistory ||
               capabilities?.Agent.SupportsExternalToolHandoff != InferenceSupport.Unsupported;
    }

    /// <summary>
    /// Reads a decoded <c>sampling/createMessage</c> parameter object.
    /// </summary>
    /// <param name="parameters">The request's <c>params</c>.</param>
    /// <param name="toolsAdvertised">Whether tools may be used in sampling on this connection.</param>
    /// <returns>A request to answer.</returns>
    /// <exception cref="McpRequestException">It is malformed or asks for something unsupported. The caller answers with the error.</exception>
    internal static McpSamplingRequest Parse(JsonElement parameters, bool toolsAdvertised)
    {
        // Covers params that are absent, null, an array or a scalar.
        if (parameters.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("The sampling request has no parameters.");
        }

        // Only "none" is accepted: no conversation or server context is shared
        // with the model.
        if (parameters.TryGetProperty("includeContext", out JsonElement context) &&
            (context.ValueKind != JsonValueKind.String || context.GetString() != "none"))
        {
            throw Invalid("includeContext must be none. Taldenix shares no conversation or server context.");
        }

        // TryGetInt32 fails for fractions and for values beyond int range, such as 1.5 or
        // 3000000000. Zero and negatives fail the positive check.
        if (!parameters.TryGetProperty("maxTokens", out JsonElement maxTokens)
            || maxTokens.ValueKind != JsonValueKind.Number || !maxTokens.TryGetInt32(out int limit) || limit <= 0)
        {
            throw Invalid("maxTokens must be a positive integer.");
        }

        // Refused rather than ignored: a server relying on a stop sequence
        // would otherwise read a reply that outran it.
        if (parameters.TryGetProperty("stopSequences", out JsonElement stops)
            && stops.ValueKind == JsonValueKind.Array && stops.GetArrayLength() != 0)
        {
            // Only a non-empty array reaches this throw. An empty array, or a value of another
            // kind, does not.
            throw Invalid("stopSequences is not supported.");
        }

        // A systemPrompt that is present but not a string reads as null, so it is neither used nor
        // shown.
        string? systemPrompt = OptionalString(parameters, "systemPrompt");

        // An absent or JSON null temperature stays null. Any number is passed on exactly as given.
        double? temperature = null;
        if (parameters.TryGetProperty("temperature", out JsonElement temperatureValue)
            && temperatureValue.ValueKind != JsonValueKind.Null)
        {
            if (temperatureValue.ValueKind != JsonValueKind.Number)
            {
                throw Invalid("temperature must be a number.");
            }

            temperature = temperatureValue.GetDouble();
        }

        List<LlmToolDefinition> tools = [];
        if (parameters.TryGetProperty("tools", out JsonElement toolsValue)
            && toolsValue.ValueKind != JsonValueKind.Null)
        {
            if (toolsValue.ValueKind != JsonValueKind.Array)
            {
                throw Invalid("tools must be an array.");
            }

            // An empty tools array is accepted even on a connection that does not advertise tools.
            if (toolsValue.GetArrayLength() != 0 && !toolsAdvertised)
            {
                throw Invalid("Tools in sampling are not supported for this connection.");
            }

            foreach (JsonElement tool in toolsValue.EnumerateArray())
            {
                // The name must be a non-empty string and inputSchema must be an object. The
                // schema's contents are not inspected.
                if (tool.ValueKind != JsonValueKind.Object
                    || OptionalString(tool, "name") is not { Length: > 0 } name
                    || !tool.TryGetProperty("inputSchema", out JsonElement schema)
                    || schema.ValueKind != JsonValueKind.Object)
                {
                    throw Invalid("Each tool needs a name and an inputSchema object.");
                }

                // Clone gives the schema its own backing data, so it stays readable after the
                // document behind parameters is disposed.
                tools.Add(new LlmToolDefinition
                {
                    Name = name,
                    Description = OptionalString(tool, "description"),
                    InputSchema = schema.Clone(),
                });
            }
        }

        LlmToolChoice? toolChoice = null;
        if (parameters.TryGetProperty("toolChoice", out JsonElement choice) && choice.ValueKind != JsonValueKind.Null)
        {
            // On a connection without tools, any non-null toolChoice is refused, even one whose
            // mode is auto.
            if (!toolsAdvertised)
            {
                throw Invalid("Tools in sampling are not supported for this connection.");
            }

            if (choice.ValueKind != JsonValueKind.Object)
            {
                throw Invalid("toolChoice must be an object.");
            }

            // A missing or non-string mode counts as auto. Auto maps to a null choice, leaving the
            // choice to the default.
            string mode = OptionalString(choice, "mode") ?? "auto";
            toolChoice = mode switch
            {
                "auto" => null,
                "required" => new LlmToolChoice { Mode = LlmToolChoiceMode.Required },
                "none" => new LlmToolChoice { Mode = LlmToolChoiceMode.None },
                _ => throw Invalid($"toolChoice mode {mode} is not supported."),
            };
        }

        // The messages are checked only after tools and toolChoice, so errors in those are
        // reported first.
        if (!parameters.TryGetProperty("messages", out JsonElement messages)
            || messages.ValueKind != JsonValueKind.Array || messages.GetArrayLength() == 0)
        {
            throw Invalid("messages must be a non-empty array.");
        }

        List<LlmChatMessage> parsed = [];
        StringBuilder display = new();
        // The system prompt, when given, opens the transcript ahead of every message.
        if (systemPrompt is not null)
        {
            display.Append("[system] ").AppendLine(systemPrompt);
        }

        bool images = false;
        bool toolHistory = false;
        // The count is shared across all messages, so names run image-1, image-2 and so on through
        // the whole request. The pre-increment makes the first name image-1.
        int imageCount = 0;
        foreach (JsonElement message in messages.EnumerateArray())
        {
            if (message.ValueKind != JsonValueKind.Object)
            {
                throw Invalid("Each message must be an object.");
            }

            // A missing role becomes empty and fails the check below. Roles are case-sensitive.
            string role = OptionalString(message, "role") ?? string.Empty;
            if (role is not ("user" or "assistant"))
            {
                throw Invalid("A message role must be user or assistant.");
            }

            if (!message.TryGetProperty("content", out JsonElement content))
            {
                throw Invalid("Each message needs content.");
            }

            // A lone content object is treated as a one-block list, so both forms go through the
            // same loop.
            JsonElement[] blocks = content.ValueKind switch
            {
                JsonValueKind.Object => [content],
                JsonValueKind.Array => [.. content.EnumerateArray()],
                _ => throw Invalid("Message content must be an object or an array."),
            };

            // These collect blocks for this message only and are reset for each message.
            StringBuilder text = new();
            List<LlmAttachment> attachments = [];
            List<LlmToolCall> toolCalls = [];
            List<LlmToolResult> toolResults = [];

            foreach (JsonElement block in blocks)
            {
                if (block.ValueKind != JsonValueKind.Object)
                {
                    throw Invalid("Each content block must be an object.");
                }

                string type = OptionalString(block, "type") ?? string.Empty;
                switch (type)
                {
                    case "text":
                        {
                            string value = OptionalString(block, "text")
                                ?? throw Invalid("A text block needs text.");
                            // Text blocks in one message join with newlines, so "a" then "b" gives
                            // "a\nb". In the transcript, each block gets its own role-tagged line.
                            if (text.Length != 0)
                            {
                                text.Append('\n');
                            }

                            text.Append(value);
                            display.Append('[').Append(role).Append("] ").AppendLine(value);
                            break;
                        }

                    // The guarded case must come before the bare "image" case, so that only images
                    // in assistant messages fall through to the refusal.
                    case "image" when role is "user":
                        {
                            (string mediaType, byte[] data) = Binary(block);
                            attachments.Add(new LlmAttachment
                            {
                                Kind = LlmBinaryKind.Image,
                                FileName = $"image-{++imageCount}",
                                MediaType = mediaType,
                                Data = data,
                            });
                            display.Append('[').Append(role).Append("] image (").Append(mediaType).Append(", ").Append(data.Length).AppendLine(" bytes)");
                            images = true;
                            break;
                        }

                    case "image":
                        throw Invalid("Images are supported only in user messages.");

                    case "audio":
                        throw Invalid("Audio content is not supported.");

                    // When tools are not advertised, this guard fails and the block falls to the
                    // shared refusal further down.
                    case "tool_use" when toolsAdvertised:
                        {
                            if (role != "assistant")
                            {
                                throw Invalid("tool_use appears only in assistant messages.");
                            }

                            // The id and name must be non-empty strings and the input must be an
                            // object. The ids are not checked for uniqueness.
                            if (OptionalString(block, "id") is not { Length: > 0 } id
                                || OptionalString(block, "name") is not { Length: > 0 } name
                                || !block.TryGetProperty("input", out JsonElement input)
                                || input.ValueKind != JsonValueKind.Object)
                            {
                                throw Invalid("A tool_use block needs an id, a name and an input object.");
                            }

                            // The input is kept as its raw JSON text, exactly as the server sent
                            // it.
                            toolCalls.Add(new LlmToolCall(id, name, input.GetRawText()));
                            display.Append('[').Append(role).Append("] tool call ").Append(name).Append(' ').AppendLine(input.GetRawText());
                            toolHistory = true;
                            break;
                        }

                    case "tool_result" when toolsAdvertised:
                        // Tool results are accepted only in user messages, mirroring tool_use,
                        // which is accepted only in assistant messages.
                        if (role != "user")
                        {
                            throw Invalid("tool_result appears only in user messages.");
                        }

                        toolResults.Add(ToolResult(block, display));
                        toolHistory = true;
                        break;

                    case "tool_use":
                    case "tool_result":
                        throw Invalid("Tools in sampling are not supported for this connection.");

                    // Also catches a missing or non-string type, which reads as empty and reports
                    // as Content type ''.
                    default:
                        throw Invalid($"Content type '{type}' is not supported.");
                }
            }

            // A message carrying tool results holds nothing else.
            if (toolResults.Count != 0)
            {
                // A tool_use block cannot share this message: tool_use requires the assistant role
                // and tool_result the user role, so only text and images need checking.
                if (text.Length != 0 || attachments.Count != 0)
                {
                    throw Invalid("A user message with tool results must contain only tool results.");
                }
            }

            // The text may be empty, for example in an assistant message holding only tool calls.
            parsed.Add(new LlmChatMessage(role, text.ToString())
            {
                Attachments = attachments,
                ToolCalls = toolCalls,
                ToolResults = toolResults,
            });
        }

        // The model preferences are only put into words here. Nothing in Parse uses them to pick a
        // model.
        string preferences = DescribePreferences(parameters);
        // TrimEnd drops the trailing newline that the last AppendLine added, before the transcript
        // is measured against the limit.
        return new McpSamplingRequest(
            parsed, systemPrompt, limit, temperature, tools, toolChoice, images, toolHistory,
            preferences, Bound(display.ToString().TrimEnd()));
    }

    /// <summary>
    /// The exchange as the operator reads it, cut off after
    /// <see cref="DisplayLimit"/> characters.
    /// </summary>
    internal static string Bound(string text) =>
        text.Length <= DisplayLimit
            ? text
            : $"{text.AsSpan(0, DisplayLimit)}\n... (truncated)";

    private static LlmToolResult ToolResult(JsonElement block, StringBuilder display)
    {
        // The id must be a non-empty string. It is not matched against any earlier tool_use id.
        if (OptionalString(block, "toolUseId") is not { Length: > 0 } toolUseId)
        {
            throw Invalid("A tool_result block needs a toolUseId.");
        }

        List<LlmToolOutputPart> parts = [];
        // When content is absent, TryGetProperty leaves a default element whose kind is Undefined.
        // The else branch therefore accepts a missing or null content, with no parts, and refuses
        // any other non-array kind.
        if (block.TryGetProperty("content", out JsonElement content) && content.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement part in content.EnumerateArray())
            {
                // A part that is not an object, or that has no string type, reads as empty and is
                // refused by the default case.
                string type = part.ValueKind == JsonValueKind.Object
                    ? OptionalString(part, "type") ?? string.Empty
                    : string.Empty;
                switch (type)
                {
                    case "text":
                        parts.Add(new LlmToolOutputText(
                            OptionalString(part, "text") ?? throw Invalid("A text block needs text.")));
                        break;

                    case "image":
                        {
                            (string mediaType, byte[] data) = Binary(part);
                            parts.Add(new LlmToolOutputBinary(LlmBinaryKind.Image, mediaType, data));
                            break;
                        }

                    default:
                        throw Invalid($"Tool result content type '{type}' is not supported.");
                }
            }
        }
        else if (content.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
        {
            throw Invalid("tool_result content must be an array.");
        }

        // structuredContent is kept only when it is an object. Other kinds are dropped, and Clone
        // detaches the value from the request document.
        JsonElement? structured = block.TryGetProperty("structuredContent", out JsonElement structuredValue)
                                  && structuredValue.ValueKind == JsonValueKind.Object
            ? structuredValue.Clone()
            : null;
        // Only a literal JSON true marks an error. A string "true" or the number 1 counts as
        // false.
        bool isError = block.TryGetProperty("isError", out JsonElement isErrorValue)
                       && isErrorValue.ValueKind == JsonValueKind.True;

        // Binary parts show as "(binary)". For example, a text "ok" followed by an image prints
        // "ok (binary)".
        display.Append("[user] tool result for ").Append(toolUseId).Append(isError ? " (error)" : string.Empty)
            .Append(": ").AppendLine(string.Join(" ", parts.Select(part => part is LlmToolOutputText text ? text.Text : "(binary)")));
        return new LlmToolResult(toolUseId, new LlmToolOutput
        {
            Parts = parts,
            StructuredContent = structured,
            IsError = isError,
        });
    }

    /// <summary>
    /// Decodes a base64 image block. Taldenix restates whatever type the
    /// server names but never guesses one from the bytes.
    /// </summary>
    private static (string MediaType, byte[] Data) Binary(JsonElement block)
    {
        // mimeType must be a non-empty string. data must be a string but may be empty, which
        // decodes to an empty byte array.
        if (OptionalString(block, "mimeType") is not { Length: > 0 } mimeType
            || OptionalString(block, "data") is not { } encoded)
        {
            throw Invalid("An image block needs data and a mimeType.");
        }

        try
        {
            // Convert.FromBase64String throws FormatException on malformed input. The catch below
            // turns that into an invalid-params error.
            return (mimeType, Convert.FromBase64String(encoded));
        }
        catch (FormatException)
        {
            throw Invalid("Image data must be base64.");
        }
    }

    /// <summary>
    /// The server's model preferences in words.
    /// </summary>
    private static string DescribePreferences(JsonElement parameters)
    {
        // With no preferences object, the result is the same wording used when the object holds
        // nothing readable.
        if (!parameters.TryGetProperty("modelPreferences", out JsonElement preferences)
            || preferences.ValueKind != JsonValueKind.Object)
        {
            return "no preference stated";
        }

        List<string> parts = [];
        if (preferences.TryGetProperty("hints", out JsonElement hints) && hints.ValueKind == JsonValueKind.Array)
        {
            // Hints that are not objects, or that lack a non-empty string name, are dropped
            // silently.
            string[] names = [.. hints.EnumerateArray()
                .Select(hint => hint.ValueKind == JsonValueKind.Object ? OptionalString(hint, "name") : null)
                .OfType<string>()
                .Where(name => name.Length != 0)];
            if (names.Length != 0)
            {
                parts.Add("hints " + string.Join(", ", names));
            }
        }

        // The priorities are always listed in this fixed order: cost, then speed, then
        // intelligence.
        foreach ((string key, string label) in new (string, string)[]
        {
            ("costPriority", "cost"), ("speedPriority", "speed"), ("intelligencePriority", "intelligence"),
        })
        {
            if (preferences.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.Number)
            {
                // The "0.##" format with invariant culture keeps at most two decimals and uses a
                // period. For example, cost 0.5 and speed 1 give "cost 0.5; speed 1".
                parts.Add(label + " " + value.GetDouble().ToString("0.##", CultureInfo.InvariantCulture));
            }
        }

        // If every hint and priority was absent or unreadable, the result falls back to the
        // no-preference wording.
        return parts.Count == 0 ? "no preference stated" : string.Join("; ", parts);
    }

    /// <summary>
    /// Returns null when the property is absent or not a string. An empty string is returned as is,
    /// which is why callers check the length themselves.
    /// </summary>
    private static string? OptionalString(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    // -32602: JSON-RPC invalid params.
    private static McpRequestException Invalid(string message) =>
        new(-32602, message);
}
