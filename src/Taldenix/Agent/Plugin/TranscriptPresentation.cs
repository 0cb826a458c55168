/*
 * Turns stored transcript entries, live presenter entries and waiting prompts into the SDK's
 * neutral transcript records. Stored entries are first reshaped by ProjectStored into the same
 * LiveTranscriptEntry form, so FromStored and FromLive share one conversion path. Previews map
 * classification and status strings to icons and states, and get an image key from the caller's
 * callback only when a ready image has an owner id. Tool outputs are rebuilt part by part;
 * payloads recorded as omitted are dropped, and a concluded flag plus a disposition label come
 * from the human or peer question state.
 */
using System;
using System.Linq;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Common.UI.Transcript;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// Builds the SDK's neutral transcript projection from stored and live
/// presenter data.
/// </summary>
public static class TranscriptPresentation
{
    /// <summary>
    /// Converts a decoded tool-call request itself, rather than scanning a
    /// neighbouring response, into a projection the same reconstruction
    /// function can use.
    /// </summary>
    public static LiveTranscriptEntry ProjectStored(TranscriptEntry entry)
    {
        // Only a "tool-call" entry is parsed as a call. If Read returns null, the entry simply has
        // no call.
        StoredToolCall? call = entry.Role == "tool-call"
            ? ToolCallText.Read(entry.Text)
            : null;
        // A stored call is never running and has no success or progress values. Its label falls
        // back to "Tool".
        LiveTranscriptCall? stored = call is null
            ? null
            : new LiveTranscriptCall(call.CallId,
                ToolCallText.Label(entry.Text) ?? "Tool", call.ArgumentsOrEmpty.GetRawText(),
                false, null, null);
        // The checked cast throws OverflowException when Sequence is outside the int range,
        // instead of wrapping. CanAskAgain is true whenever the entry has a fork point.
        return new LiveTranscriptEntry(entry.Role, entry.Text, entry.Id,
            checked((int)entry.Sequence), entry.Response?.Id,
            entry.ForkPoint is not null, stored,
            [.. entry.ToolResults.Select(tool => new LiveTranscriptOutput(
                tool.CallId, tool.Result, tool.OmittedContent, tool.HumanState,
                tool.HumanAnswer, tool.PeerState, tool.PeerReply))],
            entry.Previews, entry.ActivityTitle, entry.ActivityText);
    }

    /// <summary>
    /// Null Outputs or Previews become empty lists. The entry Id is the preview holder, so a live
    /// entry with no Id yields no image keys.
    /// </summary>
    public static TranscriptMessage FromLive(LiveTranscriptEntry entry,
        Func<Guid, Guid, object?> imageKey) => new(
        entry.Role,
        entry.Text,
        entry.Id,
        entry.Sequence,
        entry.ResponseId,
        entry.CanAskAgain,
        entry.Call is null
            ? null
            : new TranscriptCall(entry.Call.CallId, entry.Call.Label,
                entry.Call.Arguments, entry.Call.Running, entry.Call.Success,
                entry.Call.Progress is { } progress
                    ? new TranscriptProgress(progress.Value, progress.Total, progress.Message)
                    : null),
        [.. (entry.Outputs ?? []).Select(Output)],
        [.. (entry.Previews ?? []).Select(preview => Preview(preview, entry.Id, imageKey))],
        entry.ActivityTitle,
        entry.ActivityText);

    public static TranscriptMessage FromStored(TranscriptEntry entry,
        Func<Guid, Guid, object?> imageKey) =>
        FromLive(ProjectStored(entry), imageKey);

    /// <summary>
    /// Waiting previews use the prompt id as their holder when an image key is requested.
    /// </summary>
    public static TranscriptWaiting FromWaiting(WaitingMessage waiting,
        Func<Guid, Guid, object?> imageKey) => new(
        waiting.PromptId,
        waiting.Text,
        [.. waiting.Previews.Select(preview =>
            Preview(preview, waiting.PromptId, imageKey))]);

    /// <summary>
    /// An unrecognised classification falls back to the generic "File" icon.
    /// </summary>
    private static TranscriptPreview Preview(PreviewMetadata preview, Guid? holder,
        Func<Guid, Guid, object?> imageKey)
    {
        (IconSource icon, string iconDescription) = preview.Classification switch
        {
            "Image" => (AttachmentPreviewIcons.Image, "Image"),
            "Pdf" => (AttachmentPreviewIcons.Pdf, "PDF document"),
            "Office" => (AttachmentPreviewIcons.Office, "Office document"),
            "Text" => (AttachmentPreviewIcons.Text, "Text document"),
            _ => (AttachmentPreviewIcons.Other, "File")
        };
        // An unrecognised status, including null, becomes Unavailable.
        PreviewState state = preview.Status switch
        {
            "ReadyImage" => PreviewState.ReadyImage,
            "GenericDocument" => PreviewState.Document,
            _ => PreviewState.Unavailable
        };
        // The imageKey callback runs only for ReadyImage previews that have a holder; every other
        // preview gets a null key.
        return new TranscriptPreview(preview.PreviewId, preview.Position,
            preview.Name, state, icon, iconDescription,
            state == PreviewState.ReadyImage && holder is { } owner
                ? imageKey(owner, preview.PreviewId)
                : null);
    }

    private static TranscriptOutput Output(LiveTranscriptOutput output)
    {
        var parts = new System.Collections.Generic.List<TranscriptPart>();
        // The loop index is both the part index and the key for matching omission records, such as
        // "Content[2].Data".
        for (int index = 0; index < output.Result.Content.Count; index++)
        {
            ToolContent content = output.Result.Content[index];
            // A part is visible only when its audience flags include User.
            bool visible = content.Audience.HasFlag(ToolContentAudience.User);
            // The first omission record for this index's Data or Body gives the original length. A
            // non-null value means the stored payload was left out.
            long? originalLength = output.OmittedContent.FirstOrDefault(item =>
                item.Location == $"Content[{index}].Data" ||
                item.Location == $"Content[{index}].Body")?.OriginalLength;
            // For binary and resource-bytes content, the data is kept only when no omission was
            // recorded. A resource with a text body passes that text through either way.
            TranscriptPart? part = content switch
            {
                ToolTextContent text => new TranscriptTextPart(
                    index, visible, text.Metadata, originalLength, text.Text),
                ToolResourceContent resource => new TranscriptResourcePart(
                    index, visible, resource.Metadata, originalLength,
                    resource.Resource.Title ?? resource.Resource.Name ?? "Resource",
                    resource.Resource.Uri,
                    resource.Resource.Name ?? "resource.bin",
                    resource.Body is ToolResourceText body ? body.Text : null,
                    originalLength.HasValue || resource.Body is not ToolResourceBytes binary
                        ? null
                        : binary.Data),
                ToolBinaryContent binary => new TranscriptBinaryPart(
                    index, visible, binary.Metadata, originalLength,
                    binary.FileName ?? binary.Kind.ToString(), binary.MediaType,
                    binary.FileName ?? "tool-output.bin",
                    originalLength.HasValue ? null : binary.Data),
                _ => null
            };
            // Unknown content types produce no part, so the stored part indices can skip numbers.
            if (part is not null) parts.Add(part);
        }
        // Open states count as not concluded. The human state decides the label first, and the
        // peer state is consulted only when the human state is none of Open, Answered or
        // Dismissed.
        bool concluded = output.HumanState is HumanQuestionState.Answered or HumanQuestionState.Dismissed ||
            output.PeerState is ConversationQuestionState.Answered or ConversationQuestionState.TimedOut
            or ConversationQuestionState.Cancelled or ConversationQuestionState.RecipientUnavailable;
        // Open questions are not concluded yet still get a waiting label.
        string? disposition = output.HumanState switch
        {
            HumanQuestionState.Open => "Waiting for your answer",
            HumanQuestionState.Answered => output.HumanAnswer ?? "Answered",
            HumanQuestionState.Dismissed => "Dismissed without an answer",
            _ => output.PeerState switch
            {
                ConversationQuestionState.Open => "Waiting for a reply",
                ConversationQuestionState.Answered => output.PeerReply ?? "Answered",
                ConversationQuestionState.TimedOut => "Timed out without a reply",
                ConversationQuestionState.Cancelled => "Cancelled",
                ConversationQuestionState.RecipientUnavailable => "The recipient is no longer available",
                _ => null
            }
        };
        // Failure, structured content and details come straight from the tool result.
        return new TranscriptOutput(output.CallId, output.Result.Failed,
            parts, output.Result.StructuredContent, output.Result.Details,
            concluded, disposition);
    }
}
