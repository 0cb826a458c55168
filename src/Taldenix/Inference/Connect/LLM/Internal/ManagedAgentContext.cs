/*
 * Checks and normalizes saved agent conversation contexts, turns them into the message list sent
 * to a model, and makes copies of them. Import and WithoutContinuationState both go through
 * Validate, which checks every entry and then deep-copies the result through Copy, so callers
 * never share mutable lists with the input. Outgoing pairs tool results with earlier tool calls
 * and fills in results for function calls that never got one. CopyMessage can also strip
 * attachment and binary output data, recording each removed item as an omitted-attachment entry
 * with a stable index.
 */
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class ManagedAgentContext
{
    /// <summary>
    /// Text of the error-style result that Outgoing creates for a function call that has no
    /// matching result.
    /// </summary>
    internal const string UnsettledCallResult =
        "The tool was not run; no result is available.";

    /// <summary>
    /// The identity callback keeps every continuation state, so only structural checks and the deep
    /// copy apply.
    /// </summary>
    internal static LlmAgentContext ValidatePortable(LlmAgentContext context) =>
        Validate(context, static message => message);

    public static (LlmAgentContext Context, int OmittedStateCount) Import(
        LlmAgentContext context,
        LlmConnection connection,
        string modelId,
        ILlmContinuationCodec codec,
        bool supportsResources = false)
    {
        // Unless the caller supports resources, attachment references are checked first, before
        // any continuation state is touched.
        if (!supportsResources)
            ValidateRuntimeResources(context);

        var omitted = 0;
        // Tuple elements are evaluated left to right, so omitted is read only after Validate has
        // run the callback for every message.
        return (
            Validate(context, message =>
            {
                // Replayable state is kept unchanged; anything else is cleared and counted, so the
                // count says how many messages lost their state.
                if (ProviderContinuationStateCodec.IsReplayable(
                        message,
                        connection,
                        modelId,
                        codec))
                    return message;

                omitted++;
                return message with { ContinuationState = null };
            }),
            omitted);
    }

    public static (LlmAgentContext Context, int OmittedStateCount) WithoutContinuationState(
        LlmAgentContext context,
        bool supportsResources = false)
    {
        if (!supportsResources)
            ValidateRuntimeResources(context);

        var omitted = 0;
        // Validate calls the callback only for messages whose ContinuationState is non-null, so
        // the count is the number of messages that had state.
        return (Validate(context, message =>
        {
            omitted++;
            return message with { ContinuationState = null };
        }), omitted);
    }

    internal static void ValidateRuntimeResources(LlmAgentContext context)
    {
        context = ValidatePortable(context);
        // A throwaway request with an empty model id carries the messages only so the shared
        // attachment reference check can run on them.
        LlmAttachments.ValidateReferences(new LlmChatRequest
        {
            ModelId = string.Empty,
            Messages = context.Entries.Select(entry => entry.Message).ToArray()
        }, null, false);
    }

    private static LlmAgentContext Validate(
        LlmAgentContext context,
        Func<LlmChatMessage, LlmChatMessage> continuationState)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.ValidateResourceSelection();
        ArgumentNullException.ThrowIfNull(context.Entries);
        // Only format version 3 is accepted, and the revision must be zero or more.
        if (context.FormatVersion != 3 || context.Revision < 0)
            throw new ArgumentException("Unsupported context format or revision.");

        var entries = new List<LlmAgentContextEntry>(context.Entries.Count);
        foreach (var entry in context.Entries)
        {
            ArgumentNullException.ThrowIfNull(entry);
            ArgumentNullException.ThrowIfNull(entry.Message);
            var message = entry.Message;
            ArgumentNullException.ThrowIfNull(message.Content);
            ArgumentNullException.ThrowIfNull(message.Attachments);
            ArgumentNullException.ThrowIfNull(message.ToolCalls);
            ArgumentNullException.ThrowIfNull(message.ToolResults);
            ArgumentNullException.ThrowIfNull(message.OmittedAttachments);
            // The callback can replace the message, and the replacement is what gets stored and
            // checked below.
            if (message.ContinuationState is not null)
                message = continuationState(message);

            entries.Add(entry with { Message = message });
            // Each tool call must be a named function call with a non-null argument string or a
            // shell call; any other type stops the whole validation.
            foreach (var call in message.ToolCalls)
            {
                ArgumentNullException.ThrowIfNull(call);
                if (call is LlmToolCall function)
                {
                    ArgumentException.ThrowIfNullOrWhiteSpace(function.Name);
                    ArgumentNullException.ThrowIfNull(function.ArgumentsJson);
                }
                else if (call is not LlmShellCall)
                {
                    throw new NotSupportedException("Unknown context tool call.");
                }
            }

            // Function results need a non-null output whose parts are all non-null; shell results
            // are accepted as they are.
            foreach (var result in message.ToolResults)
            {
                ArgumentNullException.ThrowIfNull(result);
                if (result is LlmToolResult function)
                {
                    ArgumentNullException.ThrowIfNull(function.Output);
                    ArgumentNullException.ThrowIfNull(function.Output.Parts);
                    foreach (var part in function.Output.Parts)
                        ArgumentNullException.ThrowIfNull(part);
                }
                else if (result is not LlmShellCallResult)
                {
                    throw new NotSupportedException("Unknown context tool result.");
                }
            }

            foreach (var omitted in message.OmittedAttachments)
                ArgumentNullException.ThrowIfNull(omitted);
        }

        // The caller's entries are rebuilt into a new list and then deep-copied with attachment
        // data kept.
        return Copy(context with { Entries = entries }, true);
    }

    /// <summary>
    /// Each call can be answered once, only by a result of the matching kind, and only after the
    /// call appears. For example, if an assistant entry calls function c1 and the next entry has
    /// text but no results, a user message holding the unsettled result for c1 is inserted before
    /// that entry.
    /// </summary>
    internal static IReadOnlyList<LlmChatMessage> Outgoing(
        IReadOnlyList<LlmAgentContextEntry> entries)
    {
        // Calls still waiting for a result, in the order they appeared.
        var pending = new List<LlmClientToolCall>();
        // One extra slot leaves room for the trailing unsettled-result message.
        var messages = new List<LlmChatMessage>(entries.Count + 1);
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        var calls = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Entries with an id already seen are skipped, so the first entry with a given id
            // wins.
            if (!identifiers.Add(entry.Id))
                continue;

            var message = entry.Message;
            // A message with no results closes the previous turn, so pending function calls get
            // synthetic results first.
            if (message.ToolResults.Count == 0)
                AddUnsettled();

            var results = new List<LlmClientToolResult>(message.ToolResults.Count);
            var pendingResults = message.ToolResults;
            for (var i = 0; i < pendingResults.Count; i++)
            {
                var result = pendingResults[i];
                // A result matches the earliest pending call with the same id and the same kind,
                // function with function or shell with shell; results without a match are dropped.
                var match = pending.FindIndex(call =>
                    call.Id == result.ToolCallId &&
                    (call is LlmToolCall
                        ? result is LlmToolResult
                        : result is LlmShellCallResult));
                if (match < 0)
                    continue;

                pending.RemoveAt(match);
                results.Add(result);
            }

            // Calls whose id appeared earlier are dropped, so each id can become pending only
            // once.
            var started = message.ToolCalls
                .Where(call => calls.Add(call.Id))
                .ToArray();
            pending.AddRange(started);
            // A message that had results, lost all of them, and has nothing else to carry is left
            // out entirely.
            if (message.ToolResults.Count > 0 && results.Count == 0 &&
                started.Length == 0 && message.Content.Length == 0 &&
                message.Attachments.Count == 0 && message.ContinuationState is null)
            {
                continue;
            }

            // Omitted-attachment records are cleared here because they are not part of the
            // outgoing message.
            messages.Add(message with
            {
                ToolCalls = started,
                ToolResults = results,
                OmittedAttachments = Array.Empty<LlmOmittedAttachment>()
            });
        }

        AddUnsettled();
        return messages;

        void AddUnsettled()
        {
            // Only function calls are answered here; pending shell calls stay pending and get no
            // synthetic result.
            var unsettled = pending
                .OfType<LlmToolCall>()
                .Select(call => new LlmToolResult(
                    call.Id,
                    LlmToolOutput.FromText(UnsettledCallResult, true)))
                .ToArray();
            if (unsettled.Length > 0)
                messages.Add(new LlmChatMessage("user", "") { ToolResults = unsettled });
            pending.RemoveAll(call => call is LlmToolCall);
        }
    }

    /// <summary>
    /// The selection properties are assigned again explicitly alongside the copied entries.
    /// </summary>
    public static LlmAgentContext Copy(LlmAgentContext context, bool includeAttachmentData) =>
        context with
        {
            SelectedResources = context.SelectedResources,
            ResourceSelectionVersion = context.ResourceSelectionVersion,
            Entries = Array.AsReadOnly(context.Entries.Select(entry => entry with
            {
                Message = CopyMessage(entry.Message, includeAttachmentData)
            }).ToArray())
        };

    public static LlmChatMessage CopyMessage(LlmChatMessage message, bool includeAttachmentData = true)
    {
        // Starts from the existing omitted records so that new records can avoid the indexes those
        // already use.
        var omitted = message.OmittedAttachments.ToList();
        IReadOnlyList<LlmMessageAttachment> attachments(
            IReadOnlyList<LlmMessageAttachment> source,
            string? toolId)
        {
            if (includeAttachmentData)
                return Array.AsReadOnly(source.Select(LlmAttachments.Copy).ToArray());

            // For example, with an existing omitted record at index 0 and source [attachment a,
            // other b], the loop skips index 0, records a at index 1, and copies b at index 2.
            var copies = new List<LlmMessageAttachment>();
            var index = 0;
            for (var sourceIndex = 0; sourceIndex < source.Count; sourceIndex++)
            {
                // Index counts positions in the list as it was before anything was omitted, so it
                // skips positions that earlier omissions already claimed for this tool id.
                while (omitted.Any(item => item.ToolCallId == toolId && item.Index == index))
                    index++;

                // Only LlmAttachment items are dropped and recorded; every other attachment type
                // is copied.
                if (source[sourceIndex] is LlmAttachment attachment)
                    omitted.Add(new LlmOmittedAttachment(
                        attachment.Kind,
                        attachment.FileName,
                        index,
                        toolId));
                else
                    copies.Add(LlmAttachments.Copy(source[sourceIndex]));

                index++;
            }

            return Array.AsReadOnly(copies.ToArray());
        }
        // This is the tool-output version of the same index scheme, keyed by the result's tool
        // call id.
        LlmToolOutput output(LlmToolOutput value, string toolCallId)
        {
            var parts = new List<LlmToolOutputPart>(value.Parts.Count);
            var index = 0;
            foreach (var part in value.Parts)
            {
                while (omitted.Any(item => item.ToolCallId == toolCallId && item.Index == index))
                    index++;

                switch (part)
                {
                    case LlmToolOutputBinary binary:
                        omitted.Add(new LlmOmittedAttachment(
                            binary.Kind,
                            binary.FileName ?? "attachment",
                            index,
                            toolCallId));
                        break;
                    // A resource is omitted only when its BodyKind is set; otherwise it falls
                    // through to the default branch and is kept unchanged.
                    case LlmToolOutputResource { BodyKind: { } kind } resource:
                        omitted.Add(new LlmOmittedAttachment(
                            kind,
                            resource.Name ?? resource.Uri,
                            index,
                            toolCallId));
                        break;
                    case LlmToolOutputSessionResource resource:
                        parts.Add(new LlmToolOutputSessionResource(
                            LlmAttachments.CopyResource(resource.Resource)));
                        break;
                    default:
                        parts.Add(part);
                        break;
                }

                index++;
            }

            return value with
            {
                Parts = Array.AsReadOnly(parts.ToArray()),
                StructuredContent = value.StructuredContent?.Clone()
            };
        }

        // Initializers run in order, so the omitted list has all new records from attachments and
        // outputs before OmittedAttachments reads it.
        return message with
        {
            Attachments = attachments(message.Attachments, null),
            ToolCalls = Array.AsReadOnly(message.ToolCalls.Select(ClientTools.Snapshot).ToArray()),
            ToolResults = Array.AsReadOnly(message.ToolResults.Select<LlmClientToolResult, LlmClientToolResult>(result => result switch
            {
                LlmToolResult function => function with
                {
                    Output = includeAttachmentData
                        ? CopyOutput(function.Output)
                        : output(function.Output, function.ToolCallId)
                },
                LlmShellCallResult shell => ClientTools.Snapshot(shell),
                _ => throw new NotSupportedException("Unknown context tool result.")
            }).ToArray()),
            OmittedAttachments = Array.AsReadOnly(omitted.ToArray())
        };
    }

    /// <summary>
    /// Byte arrays, session resources and structured content are copied, while other parts are
    /// reused as they are.
    /// </summary>
    public static LlmToolOutput CopyOutput(LlmToolOutput output) =>
        output with
        {
            Parts = Array.AsReadOnly(output.Parts.Select(part => part switch
            {
                LlmToolOutputBinary binary => binary with { Data = binary.Data.ToArray() },
                LlmToolOutputResource resource when resource.Data is { } data => resource with
                {
                    Data = data.ToArray()
                },
                LlmToolOutputSessionResource resource => new LlmToolOutputSessionResource(
                    LlmAttachments.CopyResource(resource.Resource)),
                _ => part
            }).ToArray()),
            StructuredContent = output.StructuredContent?.Clone()
        };
}
