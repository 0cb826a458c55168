using System.Text;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Checks and converts message attachments for the provider translations: media types, base64 and
/// data URLs, text bodies, and workspace-resource references.
/// </summary>
internal static class LlmAttachments
{
    private static readonly Dictionary<string, string> MediaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif",
        [".webp"] = "image/webp", [".pdf"] = "application/pdf", [".txt"] = "text/plain", [".md"] = "text/markdown",
        [".csv"] = "text/csv", [".html"] = "text/html", [".htm"] = "text/html", [".json"] = "application/json",
        [".mp3"] = "audio/mpeg", [".wav"] = "audio/wav", [".ogg"] = "audio/ogg", [".flac"] = "audio/flac",
    };

    /// <summary>The attachment's own media type, else the one its file extension names.</summary>
    internal static string ResolveMediaType(LlmAttachment attachment) =>
        !string.IsNullOrWhiteSpace(attachment.MediaType) ? attachment.MediaType!
        : MediaTypes.TryGetValue(Path.GetExtension(attachment.FileName), out var mediaType) ? mediaType
        : throw new NotSupportedException($"The media type of attachment '{attachment.FileName}' cannot be determined.");

    internal static bool IsTextMediaType(string mediaType) => LlmToolOutputResource.IsTextMediaType(mediaType);

    internal static LlmAttachment RequireBinary(LlmMessageAttachment attachment) =>
        attachment as LlmAttachment
        ?? throw new NotSupportedException("Only inline binary attachments can be sent to this provider.");

    internal static string ToBase64(LlmAttachment attachment) => Convert.ToBase64String(attachment.Data.Span);

    internal static string ToDataUrl(LlmAttachment attachment) =>
        $"data:{ResolveMediaType(attachment)};base64,{ToBase64(attachment)}";

    internal static string ReadText(LlmAttachment attachment) => Encoding.UTF8.GetString(attachment.Data.Span);

    /// <summary>A copy that shares no buffer or list with the caller's attachment.</summary>
    internal static LlmMessageAttachment Copy(LlmMessageAttachment attachment) => attachment switch
    {
        LlmAttachment binary => binary with { Data = binary.Data.ToArray() },
        LlmFileReference file => file with { File = file.File with { } },
        LlmResourceAttachment resource => new LlmResourceAttachment(CopyResource(resource.Resource)),
        _ => throw new NotSupportedException("Unknown attachment kind.")
    };

    internal static InferenceResourceReference CopyResource(InferenceResourceReference reference) =>
        new(reference.WorkspaceId, reference.Id);

    /// <summary>
    /// Rejects empty or unnamed binaries, image or audio binaries where they are not allowed, named
    /// binaries where they are not allowed, and resource references unless they are resolved.
    /// </summary>
    internal static void Validate(
        IEnumerable<LlmMessageAttachment> attachments,
        bool allowImages = true,
        bool allowAudio = true,
        string parameter = "attachments",
        bool allowNamedBinary = true,
        bool resolveReferences = false,
        bool exposeResources = false,
        string? location = null)
    {
        ArgumentNullException.ThrowIfNull(attachments);
        var name = location ?? parameter;
        foreach (var attachment in attachments)
        {
            switch (attachment)
            {
                case null:
                    throw new ArgumentException("An attachment is null.", name);
                case LlmAttachment binary:
                    if (binary.Data.IsEmpty || string.IsNullOrWhiteSpace(binary.FileName))
                        throw new ArgumentException("A binary attachment needs a file name and content.", name);
                    if (!allowImages && binary.Kind == LlmBinaryKind.Image || !allowAudio && binary.Kind == LlmBinaryKind.Audio)
                        throw new NotSupportedException($"{binary.Kind} attachments are not supported in {name}.");
                    if (!allowNamedBinary && binary.Kind is not (LlmBinaryKind.Image or LlmBinaryKind.Audio))
                        throw new NotSupportedException($"Named binary attachments are not supported in {name}.");
                    break;
                case LlmResourceAttachment when !resolveReferences || !exposeResources:
                    throw new NotSupportedException($"Workspace resources are not supported in {name}.");
            }
        }
    }

    /// <summary>
    /// Rejects workspace-resource attachments when no resource access serves them, and, given a
    /// selection, any resource the selection does not hold.
    /// </summary>
    internal static void ValidateReferences(
        LlmChatRequest request, InferenceResourceSelection? selection = null, bool requireBoundReferences = false)
    {
        ArgumentNullException.ThrowIfNull(request);
        foreach (var resource in request.Messages.SelectMany(message => message.Attachments).OfType<LlmResourceAttachment>())
        {
            if (!requireBoundReferences)
                throw new NotSupportedException("Workspace resources need resource access, which this request has none of.");
            if (selection is not null && !selection.SelectedResources.Contains(resource.Resource))
                throw new ArgumentException("A workspace resource is not part of the current selection.", nameof(request));
        }
    }
}
