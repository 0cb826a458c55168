/*
 * Exposes a fixed set of agent tool definitions over an MCP-style tools route. ListResult builds
 * the tool listing under native names. Prepare turns a call's JSON parameters into a validated
 * LlmAgentToolCall or an immediate error result. RunAsync invokes the handler and converts its
 * output into MCP content plus an LlmAgentToolEvent. Prepare should come first, since RunAsync
 * indexes the name dictionary by the call's logical name without checking, and tools that require
 * sequential execution share one semaphore per bridge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM.Internal
{
    internal sealed class McpToolBridge : IDisposable
    {
        /// <summary>
        /// Keyed by logical name with ordinal comparison; duplicate names in the tools list make
        /// ToDictionary throw in the constructor.
        /// </summary>
        private readonly Dictionary<string, LlmAgentToolDefinition> _byName;
        /// <summary>
        /// A single-slot gate shared by every tool that requires sequential execution, so only one
        /// of them runs at a time on this bridge.
        /// </summary>
        private readonly SemaphoreSlim _sequential = new(1, 1);
        private LlmAgentToolHandler? handler;
        /// <summary>
        /// Both values are passed unchanged to ToolOutputProjector.Project.
        /// </summary>
        private LlmRichContentSupported? richRoute, richContent;
        private Func<LlmConnection?>? connection;
        private Func<IInferenceResourceAccess?>? resourceAccess;
        private InferenceResourceSelectionVersion resourceScope;

        public McpToolBridge(
            string serverName,
            IReadOnlyList<LlmAgentToolDefinition> tools,
            LlmToolNames names,
            LlmAgentToolHandler? handler,
            LlmRichContentSupported richRoute,
            LlmRichContentSupported richContent,
            Func<LlmConnection?> connection,
            Func<IInferenceResourceAccess?> resourceAccess,
            InferenceResourceSelectionVersion resourceScope)
        {
            this.handler = handler;
            this.richRoute = richRoute;
            this.richContent = richContent;
            this.connection = connection;
            this.resourceAccess = resourceAccess;
            this.resourceScope = resourceScope;
            _byName = tools.ToDictionary(tool => tool.Name, StringComparer.Ordinal);
            ServerName = serverName;
            Tools = tools;
            Names = names;
        }
        public string ServerName { get; }
        public IReadOnlyList<LlmAgentToolDefinition> Tools { get; }
        public LlmToolNames Names { get; }

        /// <summary>
        /// Accepts 1 to 128 ASCII letters, digits, underscores, hyphens or dots; for example
        /// "fs.read_file" passes, while an empty name or one containing a space fails.
        /// </summary>
        public static bool IsValidToolName(string name) => name.Length is > 0 and <= 128 &&
            name.All(character => character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.');
        /// <summary>
        /// Lookup is by logical name, not the native wire form, and returns null for unknown names.
        /// </summary>
        public LlmAgentToolDefinition? Find(string name) =>
            _byName.GetValueOrDefault(name);

        /// <summary>
        /// The name is converted to its native form, a null description becomes an empty string,
        /// and the schema from ToolSchemas.Sent is re-parsed from raw JSON into a mutable node.
        /// </summary>
        public static JsonObject ToolEntry(LlmAgentToolDefinition tool, LlmToolNames names) => new()
        {
            ["name"] = names.Native(tool.Name),
            ["description"] = tool.Description ?? string.Empty,
            ["inputSchema"] = JsonNode.Parse(ToolSchemas.Sent(tool.InputSchema).GetRawText())
        };

        /// <summary>
        /// Lists every tool in constructor order.
        /// </summary>
        public JsonObject ListResult() => new() { ["tools"] = new JsonArray(Tools.Select(tool => ToolEntry(tool, Names)).ToArray()) };

        /// <summary>
        /// Builds a result holding a single text content item; Prepare uses it for argument
        /// rejections.
        /// </summary>
        public static JsonObject TextResult(string text, bool isError) => new()
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            ["isError"] = isError
        };

        /// <summary>
        /// Fills exactly one slot: InvalidParameters for non-object parameters or an unknown tool,
        /// Rejected when arguments fail schema evaluation, otherwise Call.
        /// </summary>
        public McpToolRequest Prepare(JsonElement parameters, string threadId, string turnId, Func<string, JsonElement, string> callId)
        {
            if (parameters.ValueKind != JsonValueKind.Object)
                return new(null, "Invalid tool parameters.", null);
            // The native name from the wire is mapped back to a logical name; a missing or
            // non-string name yields null and takes the unknown-tool branch.
            var name = parameters.TryGetProperty("name", out var nativeValue) &&
                nativeValue.ValueKind == JsonValueKind.String
                ? Names.Logical(nativeValue.GetString()) : null;
            if (name is null || !_byName.TryGetValue(name, out var definition))
                return new(null, "Unknown tool.", null);

            // Clone detaches the arguments from the parameters document so they outlive it; absent
            // arguments default to an empty object.
            var arguments = parameters.TryGetProperty("arguments", out var argumentValue)
                ? argumentValue.Clone() : JsonElement.Parse("{}");
            // The id is computed before validation, so a rejected call still carries one in its
            // event.
            var id = callId(name, arguments);
            var evaluation = ToolSchemas.EvaluateArguments(definition.InputSchema, arguments.GetRawText());
            var invalid = ClientTools.ArgumentRejection(name, evaluation);
            if (invalid is not null)
            {
                // On rejection the handler is never called; the event records success false with
                // status "failed".
                return new(null, null, new(TextResult(invalid, true), new LlmAgentToolEvent(
                    threadId, turnId, id, ServerName, name, arguments, false, "failed",
                    LlmToolOutput.FromText(invalid, isError: true))));
            }

            // The call carries evaluation.Instance rather than the raw arguments.
            return new(new(threadId, turnId, id, ServerName, name, evaluation.Instance),
                null, null);
        }

        public async Task<McpToolOutcome> RunAsync(LlmAgentToolCall call, CancellationToken cancellationToken)
        {
            // The indexer throws for a name not in this bridge, so the call should come from
            // Prepare.
            var sequential = _byName[call.Name].RequiresSequentialExecution;
            var entered = false;
            LlmToolOutput output;
            // Handler exceptions become error outputs via ClientTools.HandlerFailure. An
            // OperationCanceledException is rethrown only when this call's token was cancelled;
            // otherwise it too becomes an error output.
            try
            {
                // A missing handler is reported as an error output rather than an exception.
                if (handler is null)
                    output = LlmToolOutput.FromText(ClientTools.NoHandler(call.Name), isError: true);
                else
                {
                    if (sequential)
                    {
                        await _sequential.WaitAsync(cancellationToken).ConfigureAwait(false);
                        // The flag is set only after the wait succeeds, so the finally never
                        // releases a slot that was not taken, including when WaitAsync is
                        // cancelled.
                        entered = true;
                    }
                    output = await handler(call, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception exception)
            { output = LlmToolOutput.FromText(ClientTools.HandlerFailure(exception, connection?.Invoke()), isError: true); }
            finally { if (entered) _sequential.Release(); }
            // Checked again after the handler, so output that arrives after cancellation is thrown
            // away instead of being reported.
            cancellationToken.ThrowIfCancellationRequested();
            output = ManagedAgentContext.CopyOutput(output);
            // Session-resource parts need caller-supplied resource access; without it the call
            // throws NotSupportedException.
            if (output.Parts.Any(part => part is LlmToolOutputSessionResource))
            {
                var access = resourceAccess?.Invoke() ?? throw new NotSupportedException(
                    "Tool resources require caller-owned access.");
                LlmResourcePreparation.ValidateScope(access, resourceScope, () => { }, cancellationToken);
                // The output is wrapped in a one-message chat request with an empty model id and
                // text, so ProjectInlineAsync can inline its resources. The prepared first
                // message's first tool result is then projected, while the event keeps the output
                // from before inlining.
                return await LlmResourcePreparation.ProjectInlineAsync(
                    new LlmChatRequest
                    {
                        ModelId = string.Empty,
                        Resources = access,
                        Messages = new[]
                        {
                            new LlmChatMessage("user", string.Empty)
                            {
                                ToolResults = new[] { new LlmToolResult(call.CallId, output) }
                            }
                        }
                    },
                    prepared => Outcome(call, output, ToolOutputProjector.Project(
                        ClientTools.Functions(prepared.Messages[0].ToolResults)[0].Output,
                        richRoute, richContent)), () => { }, cancellationToken, false).ConfigureAwait(false);
            }
            return Outcome(call, output, ToolOutputProjector.Project(output,
                richRoute, richContent));
        }

        /// <summary>
        /// isError in the result follows the projected output, while the event's success flag and
        /// its "completed" or "failed" status follow the output passed in.
        /// </summary>
        private McpToolOutcome Outcome(
            LlmAgentToolCall call, LlmToolOutput output, ProjectedToolOutput projected) => new(
            new JsonObject { ["content"] = Content(projected), ["isError"] = projected.IsError },
            new LlmAgentToolEvent(call.ThreadId, call.TurnId, call.CallId, ServerName,
                call.Name, call.Arguments, !output.IsError,
                output.IsError ? "failed" : "completed", output));

        /// <summary>
        /// Images are base64-encoded, a link without a name uses its URI as the name, mimeType is
        /// omitted from links that have no media type, and embedded text defaults to text/plain.
        /// Any other part type throws.
        /// </summary>
        private static JsonArray Content(ProjectedToolOutput projected) => new(projected.Parts.Select(part => part switch
        {
            SentText text => new JsonObject { ["type"] = "text", ["text"] = text.Text },
            SentImage image => new JsonObject
            {
                ["type"] = "image", ["mimeType"] = image.MediaType,
                ["data"] = Convert.ToBase64String(image.Data.Span)
            },
            SentResourceLink { MediaType: null } link => new JsonObject
            { ["type"] = "resource_link", ["uri"] = link.Uri, ["name"] = link.Name ?? link.Uri },
            SentResourceLink link => new JsonObject
            { ["type"] = "resource_link", ["uri"] = link.Uri, ["name"] = link.Name ?? link.Uri,
              ["mimeType"] = link.MediaType },
            SentEmbeddedText text => new JsonObject
            {
                ["type"] = "resource", ["resource"] = new JsonObject
                { ["uri"] = text.Uri, ["mimeType"] = text.MediaType ?? "text/plain",
                  ["text"] = text.Text }
            },
            _ => throw new InvalidOperationException("The MCP route does not carry this tool output part natively.")
        }).ToArray());

        /// <summary>
        /// Disposing the semaphore means a later sequential RunAsync would fail on WaitAsync.
        /// </summary>
        public void Dispose() => _sequential.Dispose();
    }
}
