/*
 * Turns an SDK tool result into what the model sees, and turns model-side tool output back into
 * SDK content. Project runs first: it keeps only model-audience items and swaps each invalid one
 * for a placeholder text while recording an issue. ToOutput and ToChat then map that projection to
 * LLM output parts, taking the error flag from the original result. FromObserved goes the other
 * way and builds an SDK result from observed LLM output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Agent.Host.Core.Agent
{
    /// <summary>
    /// Converts tool results from the SDK content format to the model output format.
    /// The host converts provider-specific output back to the SDK format.
    /// </summary>
    internal static class ToolResultBridge
    {
        internal static ToolResultProjection Project(AgentToolResult original)
        {
            ArgumentNullException.ThrowIfNull(original);
            var content = new List<ToolContent>();
            var issues = new List<ToolContentIssue>();
            for (var index = 0; index < original.Content.Count; index++)
            {
                var item = original.Content[index];
                var location = $"Content[{index}]";
                // Audience is a flag set. Any bit outside User and Model makes the item invalid
                // even when the Model bit is also set, so the item is withheld instead of skipped.
                if ((item.Audience & ~(ToolContentAudience.User | ToolContentAudience.Model)) != 0)
                {
                    Withheld(location, ToolContentLimitation.Invalid, "The content audience is invalid.", content, issues);
                    continue;
                }
                // Valid items meant only for the user are dropped silently. No issue and no
                // placeholder is recorded for them.
                if ((item.Audience & ToolContentAudience.Model) == 0)
                    continue;
                // Binary items are checked before the general switch so they get their own
                // message. Enum.IsDefined rejects kind values cast from undefined numbers, and a
                // blank media type also fails.
                if (item is ToolBinaryContent binary && (!Enum.IsDefined(binary.Kind) || string.IsNullOrWhiteSpace(binary.MediaType)))
                {
                    Withheld(location, ToolContentLimitation.Invalid, "The binary kind or media type is invalid.", content, issues);
                    continue;
                }
                // Text needs a non-null Text. A resource needs a Uri and a body that is absent,
                // text or bytes. Any other content type is invalid.
                var valid = item switch
                {
                    ToolTextContent { Text: { } } => true,
                    ToolBinaryContent => true,
                    ToolResourceContent { Resource.Uri: { }, Body: null or ToolResourceText or ToolResourceBytes } => true,
                    _ => false
                };
                if (!valid)
                {
                    Withheld(location, ToolContentLimitation.Invalid, "The tool content is invalid.", content, issues);
                    continue;
                }
                content.Add(ToolResultData.CaptureContent(item));
            }
            // Issues are returned next to the content, so callers can report what was withheld
            // without parsing the placeholder texts.
            return new ToolResultProjection(
                [.. content],
                ToolResultData.CopyJson(original.StructuredContent),
                [.. issues]);
        }

        public static LlmToolResult ToChat(string callId, AgentToolResult original, ToolResultProjection projection)
        {
            return new(callId, ToOutput(original, projection));
        }

        /// <summary>
        /// IsError comes from the original result, not the projection, so both must be passed in
        /// together.
        /// </summary>
        public static LlmToolOutput ToOutput(AgentToolResult original, ToolResultProjection projection)
        {
            return new()
            {
                Parts = [.. projection.Content.Select(ToPart)],
                StructuredContent = ToolResultData.CopyJson(projection.StructuredContent),
                IsError = original.Failed
            };
        }

        public static AgentToolResult FromObserved(LlmToolOutput output)
        {
            ArgumentNullException.ThrowIfNull(output);
            return new([.. output.Parts.Select(FromPart)], output.IsError, ToolResultData.CopyJson(output.StructuredContent));
        }

        private static ToolContent FromPart(LlmToolOutputPart part)
        {
            // This is lenient: unknown binary kinds become Document, and unknown part types become
            // a placeholder text instead of throwing.
            return part switch
            {
                LlmToolOutputText text => new ToolTextContent(text.Text),
                LlmToolOutputBinary binary => new ToolBinaryContent(
                    binary.Kind switch
                    {
                        LlmBinaryKind.Image => ToolBinaryKind.Image,
                        LlmBinaryKind.Audio => ToolBinaryKind.Audio,
                        LlmBinaryKind.Video => ToolBinaryKind.Video,
                        _ => ToolBinaryKind.Document
                    },
                    binary.MediaType,
                    binary.Data.ToArray(),
                    binary.FileName),
                LlmToolOutputResource resource => new ToolResourceContent(
                    new ToolResourceReference(resource.Uri, resource.Name, null, null, resource.MediaType),
                    resource.Text is not null
                        ? new ToolResourceText(resource.Text)
                        : resource.Data is { } data ? new ToolResourceBytes(data.ToArray()) : null),
                _ => new ToolTextContent("[The runtime reported a tool output part this application does not read.]")
            };
        }

        /// <summary>
        /// ToPart is the strict counterpart of FromPart. Only text, binary and resource content can
        /// be mapped, and any other type throws.
        /// </summary>
        private static LlmToolOutputPart ToPart(ToolContent content)
        {
            return content switch
            {
                ToolTextContent text => new LlmToolOutputText(text.Text),
                ToolBinaryContent binary => new LlmToolOutputBinary(
                    binary.Kind switch
                    {
                        ToolBinaryKind.Image => LlmBinaryKind.Image,
                        ToolBinaryKind.Audio => LlmBinaryKind.Audio,
                        ToolBinaryKind.Video => LlmBinaryKind.Video,
                        _ => LlmBinaryKind.Document
                    },
                    binary.MediaType,
                    binary.Data.ToArray(),
                    binary.FileName),
                ToolResourceContent resource => new LlmToolOutputResource(resource.Resource.Uri)
                {
                    Name = resource.Resource.Name,
                    MediaType = resource.Resource.MediaType,
                    Text = (resource.Body as ToolResourceText)?.Text,
                    Data = resource.Body is ToolResourceBytes bytes ? new ReadOnlyMemory<byte>(bytes.Data.ToArray()) : (ReadOnlyMemory<byte>?)null
                },
                _ => throw new InvalidOperationException("Only captured tool content reaches the model.")
            };
        }

        /// <summary>
        /// The placeholder takes the withheld item's place and is marked for the model. For index 2
        /// it reads "[Content[2]: The tool content is invalid. This content was not supplied to the
        /// model.]".
        /// </summary>
        private static void Withheld(
            string location,
            ToolContentLimitation reason,
            string message,
            List<ToolContent> content,
            List<ToolContentIssue> issues)
        {
            issues.Add(new(location, reason, message));
            content.Add(new ToolTextContent($"[{location}: {message} This content was not supplied to the model.]")
            {
                Audience = ToolContentAudience.Model
            });
        }

    }
}
