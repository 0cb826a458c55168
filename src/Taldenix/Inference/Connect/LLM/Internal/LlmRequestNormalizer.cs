/*
 * Adapts a chat request to what a provider's capability record allows, before a transport formats
 * the request body. Normalize returns a copy in which unsupported or out-of-range options become
 * null and enumerated options move to the nearest offered value. Tools are de-duplicated by name,
 * and messages are rebuilt by Messages. Messages moves attachments from non-user turns onto the
 * next user turn and screens each user attachment through Omission. Each dropped attachment
 * becomes a text notice appended to its message, and a message holding both tool calls and tool
 * results is split in two.
 */
using System.Net.Http.Headers;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Media;
using Taldenix.Inference.Connect.LLM.Providers;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Applies capability-directed request adaptation before a transport formats
/// the request body.
/// </summary>
internal static class LlmRequestNormalizer
{
    /// <summary>
    /// Reason texts for notices; each is a full sentence because Notice appends another sentence
    /// after it.
    /// </summary>
    private const string ModelOmits = "The selected model does not support this attachment.";
    private const string RouteOmits = "The transport cannot carry this attachment.";
    private const string Invalid = "The attachment content is invalid.";

    internal static LlmChatRequest Normalize(
        LlmConnection connection,
        LlmChatRequest request,
        LlmProviderCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(capabilities);
        // Materialized once so the lazy de-duplication runs, and throws on a null tool, here, and
        // so ToolChoice and AllowParallelToolCalls below see the same filtered array.
        var tools = Tools(request.Tools).ToArray();
        var reasoning = LlmReasoningEffort.Nearest(request.ReasoningLevel, capabilities.ReasoningLevels);
        // Only Temperature and TopP are dropped when sampling is allowed only without reasoning;
        // TopK, seed and penalties are unaffected.
        var suppressSampling = capabilities.SamplingOnlyWithoutReasoning && reasoning != LlmReasoningLevel.None;
        // Stop sequences lose null or empty entries and keep the first MaxStopSequences of the
        // rest, a negative limit counting as zero; attachments that need resource access pass only
        // when request.Resources is not null.
        var normalized = request with
        {
            ReasoningLevel = reasoning,
            ServiceTier = NearestTier(request.ServiceTier, capabilities.ServiceTiers),
            AgentCount = NearestAgentCount(request.AgentCount, capabilities.AgentCounts),
            Temperature = suppressSampling ? null : Usable(request.Temperature, capabilities.SupportsTemperature, double.IsFinite),
            TopP = suppressSampling ? null : Usable(request.TopP, capabilities.SupportsTopP, value => double.IsFinite(value) && value > 0 && value <= 1),
            TopK = Usable(request.TopK, capabilities.SupportsTopK, value => value > 0),
            Seed = Usable(request.Seed, capabilities.SupportsSeed, value => value >= 0),
            PresencePenalty = Usable(request.PresencePenalty, capabilities.SupportsPresencePenalty, double.IsFinite),
            FrequencyPenalty = Usable(request.FrequencyPenalty, capabilities.SupportsFrequencyPenalty, double.IsFinite),
            StopSequences = [..
                request.StopSequences.Where(stop => !string.IsNullOrEmpty(stop))
                    .Take(Math.Max(0, capabilities.MaxStopSequences))],
            MaxOutputTokens = request.MaxOutputTokens is > 0
                && capabilities.OutputLimitEnforcement != LlmOutputLimitEnforcement.Unsupported
                    ? request.MaxOutputTokens
                    : null,
            MaxHostedTurns = request.MaxHostedTurns is > 0 && capabilities.HostedTools.Count > 0
                ? request.MaxHostedTurns
                : null,
            Tools = tools,
            ToolChoice = tools.Length == 0 ? null : Choice(request.ToolChoice, tools),
            AllowParallelToolCalls = tools.Length == 0 ? null : request.AllowParallelToolCalls,
            Messages = Messages(request.Messages, capabilities, request.Resources is not null)
        };
        return normalized;
    }

    /// <summary>
    /// Example: offered {Standard, Flex}, requested Priority gives Standard; requested null gives
    /// Auto, which is kept whenever any tier is offered, even if Auto is not in the set.
    /// </summary>
    private static LlmServiceTier? NearestTier(
        LlmServiceTier? requested,
        IReadOnlySet<LlmServiceTier> offered)
    {
        if (offered.Count == 0) return null;
        var value = requested ?? LlmServiceTier.Auto;
        if (value == LlmServiceTier.Auto || offered.Contains(value)) return value;
        return offered.Contains(LlmServiceTier.Standard)
            ? LlmServiceTier.Standard
            : LlmServiceTier.Auto;
    }

    private static int? NearestAgentCount(
        int? requested,
        IReadOnlyList<int> offered)
    {
        if (requested is not { } count || offered.Count == 0) return null;
        // Closest count wins, ties go to the larger: offered [1, 4, 8], requested 6 gives
        // distances 5, 2, 2, so 8; the long cast keeps the subtraction from overflowing.
        return offered.OrderBy(option => Math.Abs((long)option - count)).ThenByDescending(option => option).First();
    }

    /// <summary>
    /// Returns the value only when it is present, the capability is not Unsupported and the
    /// validator accepts it; otherwise null, so the transport omits the field.
    /// </summary>
    private static T? Usable<T>(
        T? value,
        InferenceSupport support,
        Func<T, bool> valid)
        where T : struct
        => value is { } candidate && support != InferenceSupport.Unsupported && valid(candidate)
            ? candidate
            : null;

    private static IEnumerable<LlmClientToolDefinition> Tools(
        IReadOnlyList<LlmClientToolDefinition> tools)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var tool in tools)
        {
            ArgumentNullException.ThrowIfNull(tool);
            // The first LlmToolDefinition with a given name wins under ordinal comparison; other
            // client tool types always pass through.
            if (tool is not LlmToolDefinition client || names.Add(client.Name)) yield return tool;
        }
    }

    /// <summary>
    /// A Specific choice naming a tool that no longer exists after de-duplication falls back to
    /// Auto rather than referencing a missing tool.
    /// </summary>
    private static LlmToolChoice Choice(
        LlmToolChoice choice,
        LlmClientToolDefinition[] tools)
        => choice is null
            || choice.Mode != LlmToolChoiceMode.Specific
            || tools.OfType<LlmToolDefinition>().Any(tool => tool.Name == choice.Name)
                ? choice
                : new LlmToolChoice { Mode = LlmToolChoiceMode.Auto };

    private static List<LlmChatMessage> Messages(
        IReadOnlyList<LlmChatMessage> messages,
        LlmProviderCapabilities capabilities,
        bool hasResourceAccess)
    {
        var output = new List<LlmChatMessage>(messages.Count);
        // Attachments from non-user turns, with their original positions, waiting for the next
        // user turn.
        var carry = new List<(int Index, LlmMessageAttachment Attachment)>();
        for (var i = 0; i < messages.Count; i++)
        {
            var message = messages[i];
            ArgumentNullException.ThrowIfNull(message);
            var user = message.Role == "user";
            var notices = new List<string>();
            var selected = new List<LlmMessageAttachment>();
            var indexed = message.Attachments
                .Select((attachment, index) => (Index: index, Attachment: attachment));
            if (user)
            {
                // Unsent carries precede current attachments, each in order.
                indexed = carry.Concat(indexed).ToArray();
                // The ToArray above matters: Concat is lazy, so clearing carry first would lose
                // the carried items.
                carry.Clear();
            }
            foreach (var (index, attachment) in indexed)
            {
                if (!user)
                {
                    // A non-user attachment is carried to the next user turn if one exists;
                    // otherwise it is dropped with a notice. Indices in notices are positions in
                    // the message the attachment came from.
                    if (messages.Skip(i + 1).Any(next => next.Role == "user"))
                        carry.Add((index, attachment));
                    else
                        notices.Add(Notice(index, attachment, RouteOmits));
                    continue;
                }
                var reason = Omission(attachment, capabilities, hasResourceAccess);
                if (reason is null) selected.Add(attachment);
                else notices.Add(Notice(index, attachment, reason));
            }
            // Example: content "Hi" with one notice becomes "Hi\n[Attachment 0 ...]", while empty
            // content becomes just the notices. Attachments become the selected list, so non-user
            // turns leave with none.
            var normalized = message with
            {
                Content = notices.Count == 0
                    ? message.Content
                    : string.Join('\n', [.. (message.Content.Length == 0 ? Array.Empty<string>() : new[] { message.Content }), .. notices]),
                Attachments = selected
            };
            if (normalized.ToolCalls.Count > 0 && normalized.ToolResults.Count > 0)
            {
                // Tool results move to a following user turn.
                output.Add(normalized with { ToolResults = Array.Empty<LlmClientToolResult>() });
                // This turn is not in the input list, so carried attachments still wait for the
                // next original user message.
                output.Add(new LlmChatMessage("user", "") { ToolResults = normalized.ToolResults });
            }
            else output.Add(normalized);
        }
        return output;
    }
    /// <summary>
    /// Returns null when the attachment can be sent, otherwise the reason text placed in its
    /// notice.
    /// </summary>
    private static string? Omission(LlmMessageAttachment attachment, LlmProviderCapabilities capabilities, bool hasResourceAccess)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        var images = capabilities.SupportsPromptImages != InferenceSupport.Unsupported;
        var documents = capabilities.SupportsPromptDocuments != InferenceSupport.Unsupported;

        // Resource attachments are checked before the type switch: they need resource access and
        // document support.
        if (attachment is LlmResourceAttachment)
            return hasResourceAccess ? documents ? null : ModelOmits : "No resource access was supplied.";
        switch (attachment)
        {
            case LlmFileReference { File: ProviderFileReference file }:
                // Checks run in order: route support for file references, then a non-blank FileId,
                // then document support.
                return capabilities.SupportsFileReferences == InferenceSupport.Unsupported
                    ? RouteOmits
                    : string.IsNullOrWhiteSpace(file.FileId) ? Invalid : documents ? null : ModelOmits;
            case LlmAttachment binary:
                if (binary.Kind is not (LlmBinaryKind.Image or LlmBinaryKind.Document)
                    || binary.Kind == LlmBinaryKind.Image && !images
                    || binary.Kind == LlmBinaryKind.Document && !documents)
                    return ModelOmits;
                if (binary.Data.IsEmpty) return "The attachment is empty.";
                // Names that are blank, dot segments, or contain a path separator or NUL are
                // rejected; checked after kind and emptiness, so those reasons take precedence.
                if (string.IsNullOrWhiteSpace(binary.FileName)
                    || binary.FileName is "." or ".."
                    || binary.FileName.IndexOfAny(['/', '\\', '\0']) >= 0)
                    return Invalid;
                // A media type that cannot be resolved is reported as invalid rather than
                // propagating the exception.
                try { LlmAttachments.ResolveMediaType(binary); return null; }
                catch (NotSupportedException) { return Invalid; }
            default:
                // Any attachment type not matched above cannot be carried by the transport.
                return RouteOmits;
        }
    }

    /// <summary>
    /// Example: index 2, file "a.png", reason ModelOmits gives "[Attachment 2 (a.png): The selected
    /// model does not support this attachment. This content was not supplied to the model.]";
    /// non-binary attachments or a null name show "attachment".
    /// </summary>
    private static string Notice(int index, LlmMessageAttachment attachment, string reason)
        => $"[Attachment {index} ({(attachment as LlmAttachment)?.FileName ?? "attachment"}): {reason} This content was not supplied to the model.]";
}
