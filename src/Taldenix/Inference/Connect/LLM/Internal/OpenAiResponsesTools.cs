/*
 * Converts the library's chat request model to and from a Responses-style JSON wire format.
 * BuildInput walks the conversation in order and builds the input array. A message with stored
 * continuation state is replayed as saved provider items. Otherwise tool-result outputs come
 * before any text, and text comes before tool calls. BuildTools and BuildToolChoice shape the
 * request's tool section, and ReadToolCalls and TryReadToolCall parse call items back out of a
 * response. EncodeContinuationState packs a response's raw output array through the codec so a
 * later BuildInput call can decode it with the same connection and model id.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class OpenAiResponsesTools
{
    /// <summary>
    /// The message mapper and tool-output projector come from the caller; BuildMessage has the
    /// shape a mapTextMessage delegate needs. A non-null messageCount keeps only the first N
    /// messages, and null keeps all of them.
    /// </summary>
    public static JsonArray BuildInput(
        LlmChatRequest request,
        LlmConnection connection,
        Func<LlmChatMessage, JsonObject> mapTextMessage,
        Func<LlmToolOutput, ProjectedToolOutput> projectToolOutput,
        ILlmContinuationCodec codec,
        int? messageCount = null)
    {
        var input = new JsonArray();
        // Its result is indexed by tool call id further down, to copy a shell call's output limit
        // onto the matching output item.
        var shellCalls = ClientTools.Validate(request, false);
        foreach (var message in request.Messages.Take(messageCount ?? request.Messages.Count))
        {
            // A message with continuation state stands in for its own text, results and calls;
            // only the decoded items are emitted for it.
            if (message.ContinuationState is not null)
            {
                // Items are cloned because a JsonNode can have only one parent, and adding a node
                // that already belongs to the decoded array would throw.
                AppendClones(input, ProviderContinuationStateCodec.DecodeMessage(message, connection, request.ModelId, codec));
                continue;
            }

            // A tool-result message becomes one output item per result, followed by a message item
            // only when it also carries text or attachments.
            if (message.ToolResults.Count > 0)
            {
                foreach (var result in message.ToolResults)
                {
                    if (result is LlmShellCallResult shell)
                    {
                        var output = new JsonArray();
                        foreach (var command in shell.Output)
                        {
                            // Each command's outcome becomes an exit object carrying the code or a
                            // bare timeout object; any other outcome type throws, which aborts the
                            // whole input build.
                            var item = new JsonObject
                            {
                                ["outcome"] = command.Outcome switch
                                {
                                    LlmShellExitedOutcome exited => new JsonObject
                                    {
                                        ["type"] = "exit",
                                        ["exit_code"] = exited.ExitCode
                                    },
                                    LlmShellTimedOutOutcome => new JsonObject { ["type"] = "timeout" },
                                    _ => throw new NotSupportedException("Unknown shell outcome.")
                                }
                            };
                            // Null streams are left out entirely rather than written as JSON null.
                            if (command.Stdout is not null) item["stdout"] = command.Stdout;
                            if (command.Stderr is not null) item["stderr"] = command.Stderr;
                            output.Add(item);
                        }
                        var outputItem = new JsonObject
                        {
                            ["type"] = "shell_call_output",
                            ["call_id"] = shell.ToolCallId,
                            ["output"] = output
                        };
                        // The limit comes from the originating shell call in the request, not from
                        // the result. For example, a call with MaxOutputLength 4096 yields
                        // max_output_length 4096 here, and a null limit omits the field.
                        if (shellCalls[shell.ToolCallId].MaxOutputLength is { } outputLength)
                        {
                            outputItem["max_output_length"] = outputLength;
                        }
                        input.Add(outputItem);
                        continue;
                    }

                    // Only shell results and plain tool results are mapped; any other result type
                    // throws instead of being skipped.
                    if (result is not LlmToolResult tool)
                    {
                        throw new NotSupportedException("Unknown client tool result.");
                    }
                    input.Add(new JsonObject
                    {
                        ["type"] = "function_call_output",
                        ["call_id"] = tool.ToolCallId,
                        ["output"] = BuildToolOutput(projectToolOutput(tool.Output))
                    });
                }

                if (message.Content.Length > 0 || message.Attachments.Count > 0)
                {
                    input.Add(mapTextMessage(message));
                }
                continue;
            }

            // Text is emitted when non-empty or when there are no calls. A message with neither
            // still produces an empty message item, while a calls-only message with empty content
            // adds no message item.
            if (message.Content.Length > 0 || message.ToolCalls.Count == 0)
            {
                input.Add(mapTextMessage(message));
            }

            foreach (var call in message.ToolCalls)
            {
                if (call is LlmShellCall shell)
                {
                    // Commands keep their order, and the optional timeout and output limit are
                    // added only when set.
                    var action = new JsonObject
                    {
                        ["commands"] = new JsonArray(shell.Commands
                            .Select(command => JsonValue.Create(command)).ToArray())
                    };
                    if (shell.TimeoutMs is { } timeoutMs)
                    {
                        action["timeout_ms"] = timeoutMs;
                    }
                    if (shell.MaxOutputLength is { } maxOutputLength)
                    {
                        action["max_output_length"] = maxOutputLength;
                    }
                    input.Add(new JsonObject
                    {
                        ["type"] = "shell_call",
                        ["call_id"] = shell.Id,
                        ["action"] = action
                    });
                    continue;
                }
                if (call is not LlmToolCall tool)
                {
                    throw new NotSupportedException("Unknown client tool call.");
                }
                // Arguments are passed through as the stored JSON string, without being parsed or
                // validated.
                input.Add(new JsonObject
                {
                    ["type"] = "function_call",
                    ["call_id"] = tool.Id,
                    ["name"] = tool.Name,
                    ["arguments"] = tool.ArgumentsJson
                });
            }
        }

        return input;
    }

    /// <summary>
    /// Without attachments, content is a plain string. With attachments, it becomes a part array: a
    /// text part first only if the text is non-empty, then one part per attachment in order. File
    /// references are sent by id, and every other attachment must be binary.
    /// </summary>
    public static JsonObject BuildMessage(LlmChatMessage message)
    {
        if (message.Attachments.Count == 0)
        {
            return new JsonObject
            {
                ["type"] = "message",
                ["role"] = message.Role,
                ["content"] = message.Content
            };
        }

        var content = new JsonArray();
        if (message.Content.Length > 0)
        {
            content.Add(new JsonObject
            {
                ["type"] = "input_text",
                ["text"] = message.Content
            });
        }
        foreach (var attachment in message.Attachments)
        {
            content.Add(attachment is LlmFileReference reference
                ? new JsonObject
                {
                    ["type"] = "input_file",
                    ["file_id"] = reference.File.FileId
                }
                : BuildAttachment(LlmAttachments.RequireBinary(attachment)));
        }

        return new JsonObject
        {
            ["type"] = "message",
            ["role"] = message.Role,
            ["content"] = content
        };
    }

    /// <summary>
    /// Output is collapsed where possible. No parts gives an empty string, and exactly one text
    /// part gives that text as a plain string. Anything else becomes an array of typed parts in
    /// order.
    /// </summary>
    private static JsonNode BuildToolOutput(ProjectedToolOutput projected)
    {
        if (projected.Parts is { Count: 0 })
        {
            return JsonValue.Create(string.Empty);
        }
        if (projected.Parts is { Count: 1 } parts && parts[0] is SentText part)
        {
            return JsonValue.Create(part.Text);
        }

        var content = new JsonArray();
        foreach (var item in projected.Parts)
        {
            switch (item)
            {
                case SentText text:
                    content.Add(new JsonObject
                    {
                        ["type"] = "input_text",
                        ["text"] = text.Text
                    });
                    break;
                case SentImage image:
                    content.Add(new JsonObject
                    {
                        ["type"] = "input_image",
                        ["image_url"] = DataUrl(image.MediaType, image.Data)
                    });
                    break;
                case SentFile file:
                    content.Add(new JsonObject
                    {
                        ["type"] = "input_file",
                        ["filename"] = file.FileName,
                        ["file_data"] = DataUrl(file.MediaType, file.Data)
                    });
                    break;
                default:
                    // Part types with no native form here throw rather than being silently
                    // dropped.
                    throw new InvalidOperationException("Responses tool output does not carry this part natively.");
            }
        }
        return content;
    }

    /// <summary>
    /// Example: media type image/png with bytes 01 02 03 gives data:image/png;base64,AQID.
    /// </summary>
    private static string DataUrl(string mediaType, ReadOnlyMemory<byte> data)
    {
        return $"data:{mediaType};base64,{Convert.ToBase64String(data.Span)}";
    }

    /// <summary>
    /// Images become input_image and documents become input_file with a file name; any other kind
    /// throws.
    /// </summary>
    private static JsonObject BuildAttachment(LlmAttachment attachment)
    {
        return attachment.Kind switch
        {
            LlmBinaryKind.Image => new JsonObject
            {
                ["type"] = "input_image",
                ["image_url"] = LlmAttachments.ToDataUrl(attachment)
            },
            LlmBinaryKind.Document => new JsonObject
            {
                ["type"] = "input_file",
                ["filename"] = attachment.FileName,
                ["file_data"] = LlmAttachments.ToDataUrl(attachment)
            },
            _ => throw new ArgumentOutOfRangeException(nameof(attachment))
        };
    }

    /// <summary>
    /// A shell tool becomes a local environment that lists its skills by name, description and
    /// path. A function tool gets its schema, strict set to false, and a description only when that
    /// is not blank. Unknown definition types throw.
    /// </summary>
    public static JsonArray BuildTools(IReadOnlyList<LlmClientToolDefinition> definitions)
    {
        var tools = new JsonArray();
        foreach (var definition in definitions)
        {
            if (definition is LlmShellTool shell)
            {
                tools.Add(new JsonObject
                {
                    ["type"] = "shell",
                    ["environment"] = new JsonObject
                    {
                        ["type"] = "local",
                        ["skills"] = new JsonArray(shell.Skills.Select(skill => new JsonObject
                        {
                            ["name"] = skill.Name,
                            ["description"] = skill.Description,
                            ["path"] = skill.Path
                        }).ToArray())
                    }
                });
                continue;
            }
            if (definition is not LlmToolDefinition function)
            {
                throw new NotSupportedException("Unknown client tool definition.");
            }
            var tool = new JsonObject
            {
                ["type"] = "function",
                ["name"] = function.Name,
                ["parameters"] = JsonNode.Parse(function.InputSchema.GetRawText()),
                ["strict"] = false
            };
            if (!string.IsNullOrWhiteSpace(function.Description))
            {
                tool["description"] = function.Description;
            }
            tools.Add(tool);
        }
        return tools;
    }

    public static JsonNode BuildToolChoice(LlmToolChoice choice)
    {
        // The three plain modes are sent as strings, and Specific becomes an object naming a
        // single function.
        return choice.Mode switch
        {
            LlmToolChoiceMode.Auto => "auto",
            LlmToolChoiceMode.None => "none",
            LlmToolChoiceMode.Required => "required",
            LlmToolChoiceMode.Specific => new JsonObject
            {
                ["type"] = "function",
                ["name"] = choice.Name
            },
            _ => throw new ArgumentOutOfRangeException(nameof(choice))
        };
    }

    /// <summary>
    /// A missing or non-array output gives an empty result. Shell support is passed as false, so
    /// any shell_call item in the response throws NotSupportedException here.
    /// </summary>
    public static LlmClientToolCall[] ReadToolCalls(JsonElement responseRoot, LlmTransport transport)
    {
        if (!responseRoot.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        var calls = new List<LlmClientToolCall>();
        foreach (var item in output.EnumerateArray())
        {
            // Items that are not function calls, or that lack a call id or name, are skipped.
            if (TryReadToolCall(item, false, out var call) && call is not null)
            {
                calls.Add(call);
            }
        }
        return [.. calls];
    }

    /// <summary>
    /// Returns false for items that are not tool calls. Shell calls are checked strictly and throw
    /// when malformed, while function calls missing an id or name just return false.
    /// </summary>
    public static bool TryReadToolCall(JsonElement item, bool supportsShell, out LlmClientToolCall? call)
    {
        call = null;
        if (LlmJson.GetString(item, "type") == "shell_call")
        {
            if (!supportsShell)
            {
                throw new NotSupportedException("This route does not implement shell calls.");
            }
            if (!item.TryGetProperty("call_id", out var callIdJson)
                || !item.TryGetProperty("action", out var action)
                || action.ValueKind != JsonValueKind.Object
                || !action.TryGetProperty("commands", out var commandsJson))
            {
                throw new ArgumentException("Shell calls require identity, action and commands.");
            }
            var id = callIdJson.GetString();
            ArgumentException.ThrowIfNullOrWhiteSpace(id, "shellId");
            // An absent or null action type is accepted; any other value must be exec.
            if (action.TryGetProperty("type", out var type)
                && type.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined
                && type.GetString() != "exec")
            {
                throw new ArgumentException("Unknown shell action.");
            }
            if (commandsJson.ValueKind != JsonValueKind.Array)
            {
                throw new ArgumentException("Shell commands must be an ordered array.");
            }
            // Command order is kept. A JSON null element reaches the ArgumentException, while
            // other non-string kinds make GetString throw InvalidOperationException first.
            var commands = commandsJson.EnumerateArray()
                .Select(command => command.GetString()
                    ?? throw new ArgumentException("Shell commands must be strings.")).ToArray();
            long? timeout = null;
            if (action.TryGetProperty("timeout_ms", out var timeoutJson)
                && timeoutJson.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
            {
                // For example, 1.5 or a value beyond the 64-bit range fails TryGetInt64 and
                // throws.
                if (!timeoutJson.TryGetInt64(out var value))
                {
                    throw new ArgumentException("Shell timeout must be INT64.");
                }
                timeout = value;
            }
            int? outputLength = null;
            if (action.TryGetProperty("max_output_length", out var outputLengthJson)
                && outputLengthJson.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
            {
                // For example, 5000000000 does not fit in 32 bits and throws.
                if (!outputLengthJson.TryGetInt32(out var value))
                {
                    throw new ArgumentException("Shell output limit must be INT32.");
                }
                outputLength = value;
            }
            // The environment is optional, but when present its type must be local.
            if (item.TryGetProperty("environment", out var environment)
                && environment.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
            {
                if (!environment.TryGetProperty("type", out var environmentType)
                    || environmentType.GetString() != "local")
                {
                    throw new ArgumentException("Unknown shell environment.");
                }
            }
            call = new LlmShellCall(id, commands, timeout, outputLength);
            return true;
        }
        if (LlmJson.GetString(item, "type") != "function_call")
        {
            return false;
        }
        // call_id is preferred, with the item id as a fallback when call_id is absent.
        var callId = LlmJson.GetString(item, "call_id") ?? LlmJson.GetString(item, "id");
        var name = LlmJson.GetString(item, "name");
        if (string.IsNullOrWhiteSpace(callId) || string.IsNullOrWhiteSpace(name))
        {
            return false;
        }
        // Missing arguments default to an empty JSON object string.
        call = new LlmToolCall(callId, name, LlmJson.GetString(item, "arguments") ?? "{}");
        return true;
    }

    /// <summary>
    /// Returns null when the output is missing, not an array, or empty. Otherwise the output array
    /// is reparsed into a mutable node and encoded with the connection and model id, the same
    /// values BuildInput passes when decoding.
    /// </summary>
    public static LlmContinuationState? EncodeContinuationState(
        JsonElement responseRoot,
        LlmConnection connection,
        string modelId,
        ILlmContinuationCodec codec)
    {
        if (!responseRoot.TryGetProperty("output", out var output)
            || output.ValueKind != JsonValueKind.Array
            || output.GetArrayLength() == 0)
        {
            return null;
        }
        var array = JsonNode.Parse(output.GetRawText())!.AsArray();
        return ProviderContinuationStateCodec.Encode(connection, modelId, array, codec);
    }

    private static void AppendClones(JsonArray target, JsonArray source)
    {
        foreach (var item in source)
        {
            // Null entries stay null, and every other item is deep-cloned so the source array
            // keeps its own nodes.
            target.Add(item?.DeepClone());
        }
    }
}
