/*
 * Writes chat messages as a plain-text transcript. Each message gets a bracketed role header, its
 * content, each client function call with its arguments, each tool result with its status and
 * projected text, and a closing list of attachment names. Tool results go through
 * ToolOutputProjector with text-only capabilities unless a projector is supplied.
 */
using System.Text;
using System.Text.Json;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class TranscriptText
{
    /// <summary>
    /// Native error carriage stops the projector from adding its error marker text; the transcript
    /// shows errors through the status field instead.
    /// </summary>
    private static readonly LlmRichContentSupported Support =
        RichContentRoutes.TextOnly with { ErrorFlag = LlmRichContentCarriage.Native };

    public static void Append(
        StringBuilder text, IEnumerable<LlmChatMessage> messages,
        Func<LlmToolOutput, ProjectedToolOutput>? project = null,
        Func<string, string>? toolName = null)
    {
        foreach (LlmChatMessage message in messages)
        {
            text.Append('[').Append(message.Role.Trim().ToUpperInvariant()).AppendLine("]");
            text.AppendLine(message.Content);
            foreach (LlmToolCall call in ClientTools.Functions(message.ToolCalls))
            {
                text.Append("[TOOL CALL id=").Append(call.Id).Append(" name=")
                    .Append(toolName is null ? call.Name : toolName(call.Name))
                    .AppendLine("]");
                text.AppendLine(call.ArgumentsJson);
            }
            List<string> omittedToolContent = [];
            foreach (LlmToolResult result in ClientTools.Functions(message.ToolResults))
            {
                ProjectedToolOutput projected = project is null
                    ? ToolOutputProjector.Project(result.Output, Support, Support)
                    : project(result.Output);
                text.Append("[TOOL RESULT id=").Append(result.ToolCallId).Append(" status=")
                    .Append(result.Output.IsError ? "error" : "ok").AppendLine("]");
                text.AppendLine(projected.Text);
                // The report is read by part index, so a supplied projector must return one report
                // entry per output part, in the same order. Only omitted binary parts and
                // resources with a binary body contribute a name.
                for (int index = 0; index < result.Output.Parts.Count; index++)
                {
                    if (projected.Report.Parts[index].Delivery !=
                        LlmToolPartDelivery.Omitted) continue;
                    LlmToolOutputPart? part = result.Output.Parts[index];
                    string? name = part is null ? null : NameOf(part);
                    if (name is not null) omittedToolContent.Add(name);
                }
            }
            // Attachment names remain visible after media omission.
            List<string> names = [
                .. message.Attachments.Select(attachment =>
                    LlmAttachments.RequireBinary(attachment).FileName),
                .. omittedToolContent,
            ];
            // The line is written only when there is at least one name, e.g. "[ATTACHMENTS: a.png,
            // image/jpeg]", where the second name is an omitted tool image that has no file name.
            if (names.ToArray() is { Length: > 0 } attachments)
            {
                text.Append("[ATTACHMENTS: ").Append(string.Join(", ", attachments))
                    .AppendLine("]");
            }
        }
    }

    private static string? NameOf(LlmToolOutputPart part) =>
        part is LlmToolOutputBinary binary
            ? binary.FileName ?? binary.MediaType
            : part is LlmToolOutputResource { Data: not null } resource
                ? resource.Name ?? resource.Uri : null;
}
