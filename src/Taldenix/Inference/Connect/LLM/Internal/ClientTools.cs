/*
 * Static helpers used around client-executed tools by the agent and chat lanes. At session opening
 * they check that shell tools appear only where the merged capabilities allow them and a caller
 * shell executor is supplied. They also build the text handed back when a handler is missing,
 * throws or gets rejected arguments, and decide whether a final answer is schema-checked. The
 * Snapshot overloads rebuild requests and options with fresh read-only arrays and cloned JSON
 * elements. Validate walks chat history in order, pairing each shell call with exactly one later
 * shell result, and returns the shell calls keyed by id.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>Shared agent and generation tool contracts implementing client execution, shell-history completion, and strict settlement.</summary>
internal static class ClientTools
{
    /// <summary>
    /// Keeps the agent capabilities as they are except shell-tool support, which becomes the
    /// Intersect of the provider-level and agent-level shell flags; ValidateManagedOpening checks
    /// against this merged value.
    /// </summary>
    internal static LlmAgentCapabilities ManagedCapabilities(LlmProviderCapabilities capabilities)
    {
        return capabilities.Agent with
        {
            SupportsShellTools = LlmProviderCapabilities.Intersect(capabilities.SupportsShellTools, capabilities.Agent.SupportsShellTools)
        };
    }

    /// <summary>
    /// A null services object always passes; a non-null Resources member throws unless the calling
    /// lane passes supportsResources as true, which defaults to false.
    /// </summary>
    internal static void ValidateCallerServices(LlmAgentCallerServices? services, bool supportsResources = false)
    {
        if (services is null)
        {
            return;
        }

        if (services.Resources is not null && !supportsResources)
        {
            throw new NotSupportedException("This agent lane does not bind caller-owned resource access.");
        }
    }

    internal static string NoHandler(string toolName) => $"No handler is available for tool '{toolName}'.";

    /// <summary>
    /// The exception message is run through SecretRedactor with the parsed connection credential
    /// and every additional header value before it leaves the process, then prefixed with the
    /// exception type name and followed by a warning that the external effect may already have
    /// happened.
    /// </summary>
    internal static string HandlerFailure(Exception error, LlmConnection connection)
    {
        var safe = SecretRedactor.Sanitize(error.Message, LlmCredential.Parse(connection.Credential), connection.AdditionalHeaders.Values);
        return error.GetType().Name + ": " + safe + " External outcome is unknown. Do not automatically replay.";
    }

    /// <summary>
    /// Only an evaluation that was checked and holds at least one error yields rejection text, with
    /// errors joined one per line; an unchecked evaluation or an empty error list returns null.
    /// </summary>
    internal static string? ArgumentRejection(string toolName, StructuredOutput.Evaluation evaluation)
    {
        return evaluation is { Checked: true, Errors.Count: > 0 }
            ? $"Tool '{toolName}' arguments were rejected:\n{string.Join('\n', evaluation.Errors)}"
            : null;
    }

    /// <summary>
    /// Completed and Unknown answers are validated against the schema under the name agent_output;
    /// Refusal and Truncation get a record with both flags false and one error naming the reason,
    /// without validating the text; any other reason returns null.
    /// </summary>
    internal static LlmStructuredOutputValidation? AnswerCheck(JsonElement schema, string answer, LlmAgentCompletionReason reason, LlmStructuredOutputEnforcement enforcement) => reason switch
    {
        LlmAgentCompletionReason.Completed or LlmAgentCompletionReason.Unknown =>
            StructuredOutput.Validate(answer, new LlmStructuredOutputRequest { Name = "agent_output", Schema = schema }, enforcement),
        LlmAgentCompletionReason.Refusal or LlmAgentCompletionReason.Truncation =>
            new LlmStructuredOutputValidation(enforcement, false, false, [$"The answer was not evaluated: {reason}."]),
        _ => null
    };

    internal static void ValidateManagedOpening(
        LlmAgentSessionOptions options,
        LlmProviderCapabilities capabilities,
        bool supportsResources = false)
    {
        // Caller services are checked before the shell-tool test, so an unsupported resource
        // binding fails even when no shell tool is requested.
        var supported = ManagedCapabilities(capabilities);
        ValidateCallerServices(options.CallerServices, supportsResources);
        if (!options.Tools.Any(static tool => tool is LlmAgentShellTool))
        {
            return;
        }

        // Any support value other than Unsupported lets shell tools through; only then is the
        // executor required.
        if (supported.SupportsShellTools == InferenceSupport.Unsupported)
        {
            throw new NotSupportedException("This route does not implement shell tools.");
        }

        if (options.CallerServices?.ShellExecutor is null)
        {
            throw new ArgumentException("Managed shell tools require a borrowed caller shell executor.");
        }
    }

    /// <summary>
    /// Function calls come back as the same instance, shell calls as a new record instance, and
    /// unknown call types throw.
    /// </summary>
    internal static LlmClientToolCall Snapshot(LlmClientToolCall call) => call switch
    {
        LlmToolCall function => function,
        LlmShellCall shell => shell with { Commands = shell.Commands },
        _ => throw new NotSupportedException("Unknown client tool call.")
    };

    internal static LlmShellCallResult Snapshot(LlmShellCallResult result) => result with { Output = result.Output };

    /// <summary>
    /// Tool definitions and hosted tools are rebuilt, and a present context is copied through
    /// ManagedAgentContext.Copy with its flag set to true.
    /// </summary>
    internal static LlmAgentSessionOptions Snapshot(LlmAgentSessionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return options with
        {
            Tools = Snapshot(options.Tools),
            HostedTools = HostedTools.Snapshot(options.HostedTools),
            Context = options.Context is null ? null : ManagedAgentContext.Copy(options.Context, true)
        };
    }

    internal static LlmAgentResumeOptions Snapshot(LlmAgentResumeOptions options) => options with
    {
        Tools = Snapshot(options.Tools),
        HostedTools = HostedTools.Snapshot(options.HostedTools),
        Context = options.Context is null ? null : ManagedAgentContext.Copy(options.Context, true)
    };

    /// <summary>
    /// Input items and attachments go into new read-only arrays, each attachment passed through
    /// LlmAttachments.Copy.
    /// </summary>
    internal static LlmAgentTurnRequest Snapshot(LlmAgentTurnRequest request) => request with
    {
        Input = Array.AsReadOnly(request.Input.ToArray()),
        Attachments = Array.AsReadOnly(request.Attachments.Select(LlmAttachments.Copy).ToArray())
    };

    /// <summary>
    /// Function input schemas are cloned, so the copy does not depend on the lifetime of the
    /// caller's JsonDocument; an unknown definition type throws and aborts the whole snapshot.
    /// </summary>
    private static ReadOnlyCollection<LlmAgentClientToolDefinition> Snapshot(IReadOnlyList<LlmAgentClientToolDefinition> tools)
        => Array.AsReadOnly(tools.Select<LlmAgentClientToolDefinition, LlmAgentClientToolDefinition>(tool => tool switch
        {
            LlmAgentToolDefinition function => function with { InputSchema = function.InputSchema.Clone() },
            LlmAgentShellTool shell => shell with { Tool = shell.Tool with { Skills = shell.Tool.Skills } },
            _ => throw new NotSupportedException("Unknown agent tool definition.")
        }).ToArray());

    /// <summary>
    /// Each step replaces one more member on the previous copy; provider option keys are rebuilt
    /// with ordinal comparison and their values cloned.
    /// </summary>
    internal static LlmChatRequest Snapshot(LlmChatRequest request)
    {
        var value = request with { StopSequences = Array.AsReadOnly(request.StopSequences.ToArray()) };
        value = value with { ProviderOptions = new ReadOnlyDictionary<string, JsonElement>(request.ProviderOptions
            .ToDictionary(option => option.Key, option => option.Value.Clone(), StringComparer.Ordinal)) };
        value = value with { StructuredOutput = request.StructuredOutput is null
            ? null
            : request.StructuredOutput with { Schema = request.StructuredOutput.Schema.Clone() } };
        value = value with { Tools = Array.AsReadOnly(request.Tools.Select<LlmClientToolDefinition, LlmClientToolDefinition>(tool => tool switch
        {
            LlmToolDefinition function => function with { InputSchema = function.InputSchema.Clone() },
            LlmShellTool shell => shell with { Skills = shell.Skills },
            _ => throw new NotSupportedException("Unknown client tool definition.")
        }).ToArray()) };
        // Tool results copy function output with ManagedAgentContext.CopyOutput and shell results
        // with the shell-result Snapshot overload above.
        value = value with { Messages = Array.AsReadOnly(request.Messages.Select(message => message with
        {
            Attachments = Array.AsReadOnly(message.Attachments.Select(LlmAttachments.Copy).ToArray()),
            OmittedAttachments = Array.AsReadOnly(message.OmittedAttachments.ToArray()),
            ToolCalls = Array.AsReadOnly(message.ToolCalls.Select(Snapshot).ToArray()),
            ToolResults = Array.AsReadOnly(message.ToolResults.Select<LlmClientToolResult, LlmClientToolResult>(result => result switch
            {
                LlmToolResult function => function with { Output = ManagedAgentContext.CopyOutput(function.Output) },
                LlmShellCallResult shell => Snapshot(shell),
                _ => throw new NotSupportedException("Unknown client tool result.")
            }).ToArray())
        }).ToArray()) };
        return value;
    }

    /// <summary>
    /// The first element that is not a function definition, a null one included, throws, so the
    /// whole list is refused and nothing is dropped.
    /// </summary>
    internal static IReadOnlyList<LlmAgentToolDefinition> Functions(IReadOnlyList<LlmAgentClientToolDefinition> tools)
        => Array.AsReadOnly(tools.Select(tool => tool as LlmAgentToolDefinition
            ?? throw new NotSupportedException("This runtime implements function tools only.")).ToArray());

    /// <summary>
    /// Shell involvement is found in tool definitions, calls or results; an uninvolved request
    /// returns the empty frozen map whether or not shell tools are supported.
    /// </summary>
    internal static IReadOnlyDictionary<string, LlmShellCall> Validate(LlmChatRequest request, bool supportsShellTools)
    {
        ArgumentNullException.ThrowIfNull(request.Tools);
        ArgumentNullException.ThrowIfNull(request.Messages);
        var involved = request.Tools.Any(tool => tool is LlmShellTool) ||
            request.Messages.Any(message => message.ToolCalls.Any(call => call is LlmShellCall) || message.ToolResults.Any(result => result is LlmShellCallResult));
        if (involved && !supportsShellTools)
        {
            throw new NotSupportedException("This route does not implement shell tools or shell history.");
        }
        if (!involved)
        {
            return FrozenDictionary<string, LlmShellCall>.Empty;
        }
        // calls maps each id to its latest call, shell holds shell call ids, and settled holds the
        // shell ids that already have a result.
        var calls = new Dictionary<string, LlmClientToolCall>(StringComparer.Ordinal);
        var shell = new HashSet<string>(StringComparer.Ordinal);
        var settled = new HashSet<string>(StringComparer.Ordinal);
        foreach (var message in request.Messages)
        {
            // For example, a shell call s1 followed by a message without tool results throws here;
            // a message carrying any result passes this gate, and settlement is then checked per
            // result and at the end.
            if (shell.Any(id => !settled.Contains(id)) && message.ToolResults.Count == 0)
            {
                throw new ArgumentException("Unresolved shell calls require ordered results before another message.");
            }
            foreach (var call in message.ToolCalls)
            {
                ArgumentNullException.ThrowIfNull(call);
                if (call is LlmShellCall)
                {
                    // A repeated shell id, or a shell id already used by an earlier function call,
                    // throws.
                    if (!shell.Add(call.Id) || calls.ContainsKey(call.Id))
                    {
                        throw new ArgumentException("Shell call identities must be unique.");
                    }
                    calls.Add(call.Id, call);
                }
                else if (call is LlmToolCall)
                {
                    if (shell.Contains(call.Id))
                    {
                        throw new ArgumentException("A shell call identity cannot identify a function call.");
                    }
                    // Function ids may repeat and the later call overwrites the earlier one, but
                    // they may never reuse a shell id.
                    calls[call.Id] = call;
                }
                else
                {
                    throw new NotSupportedException("Unknown client tool call.");
                }
            }
            foreach (var result in message.ToolResults)
            {
                ArgumentNullException.ThrowIfNull(result);
                if (result is LlmShellCallResult)
                {
                    // A shell result must name a shell call from this or an earlier message that
                    // is still unsettled; a second result for s1 fails on settled.Add.
                    if (!calls.TryGetValue(result.ToolCallId, out var call) || call is not LlmShellCall || !settled.Add(result.ToolCallId))
                    {
                        throw new ArgumentException("Each shell result requires one preceding unsettled shell call.");
                    }
                }
                else if (result is LlmToolResult)
                {
                    // Function results are not matched to calls; the only rule is that they cannot
                    // name a shell id.
                    if (shell.Contains(result.ToolCallId))
                    {
                        throw new ArgumentException("A function result cannot settle a shell call.");
                    }
                }
                else
                {
                    throw new NotSupportedException("Unknown client tool result.");
                }
            }
        }
        // After the last message every shell call must be settled, so history cannot end on a
        // pending shell call.
        if (shell.Any(id => !settled.Contains(id)))
        {
            throw new ArgumentException("Runnable shell history requires every shell call to be settled.");
        }
        // The cast holds because only shell calls are stored under ids in shell.
        return shell.ToFrozenDictionary(id => id, id => (LlmShellCall)calls[id], StringComparer.Ordinal);
    }

    /// <summary>
    /// Same all-or-nothing casting as above, for chat tool definitions, calls and results: one
    /// non-function entry or null throws.
    /// </summary>
    internal static IReadOnlyList<LlmToolDefinition> Functions(IReadOnlyList<LlmClientToolDefinition> tools)
        => Array.AsReadOnly(tools.Select(tool => tool as LlmToolDefinition
            ?? throw new NotSupportedException("This projection implements function tools only.")).ToArray());

    internal static IReadOnlyList<LlmToolCall> Functions(IReadOnlyList<LlmClientToolCall> calls)
        => Array.AsReadOnly(calls.Select(call => call as LlmToolCall
            ?? throw new NotSupportedException("This projection implements function calls only.")).ToArray());

    internal static IReadOnlyList<LlmToolResult> Functions(IReadOnlyList<LlmClientToolResult> results)
        => Array.AsReadOnly(results.Select(result => result as LlmToolResult
            ?? throw new NotSupportedException("This projection implements function results only.")).ToArray());
}
