/*
 * Turns attachments and tool-produced parts into Messages content blocks. BuildContentBlock sends
 * inline attachments by kind to BuildImage or BuildDocument, while BuildToolPart maps
 * already-typed tool parts directly. Both paths end in the shared Image and Document builders, so
 * images are always base64 sources and documents carry either a base64 PDF source or a plain-text
 * source, plus a title. Unsupported kinds or media types throw instead of producing a block.
 */
using System.Text;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Request vocabulary for Messages content, shared by both routes: Create
/// builds the blocks inline, Tools carries them inside a tool_result. One
/// block grammar; two containers.
/// </summary>
internal static class AnthropicAttachments
{
    /// <summary>
    /// An inline attachment as a Messages content block - image, or
    /// document for formats that qualify (pdf, plain text).
    /// </summary>
    public static JsonObject BuildContentBlock(LlmAttachment attachment) => attachment.Kind switch
    {
        LlmBinaryKind.Image => BuildImage(attachment),
        LlmBinaryKind.Document => BuildDocument(attachment),
        _ => throw new ArgumentOutOfRangeException(nameof(attachment)),
    };

    private static JsonObject BuildImage(LlmAttachment attachment)
    {
        var mediaType = LlmAttachments.ResolveMediaType(attachment);
        // The match is exact and case-sensitive against four image types; anything else, including
        // a null media type, throws NotSupportedException before any base64 encoding happens.
        if (mediaType is not ("image/jpeg" or "image/png" or "image/gif" or "image/webp"))
            throw new NotSupportedException(
                $"Anthropic does not support '{mediaType}' image attachments.");
        return Image(mediaType, LlmAttachments.ToBase64(attachment));
    }

    private static JsonObject BuildDocument(LlmAttachment attachment)
    {
        var mediaType = LlmAttachments.ResolveMediaType(attachment);
        JsonObject source;
        // PDF is recognised ignoring case, but the block always sends the canonical lowercase
        // 'application/pdf'.
        if (string.Equals(mediaType, "application/pdf", StringComparison.OrdinalIgnoreCase))
        {
            source = new JsonObject
            {
                ["type"] = "base64",
                ["media_type"] = "application/pdf",
                ["data"] = LlmAttachments.ToBase64(attachment),
            };
        }
        else if (LlmAttachments.IsTextMediaType(mediaType))
        {
            // Any media type that IsTextMediaType accepts is decoded by ReadText and relabelled
            // text/plain, whatever its original subtype.
            source = new JsonObject
            {
                ["type"] = "text",
                ["media_type"] = "text/plain",
                ["data"] = LlmAttachments.ReadText(attachment),
            };
        }
        else
        {
            // Document media types that are neither PDF nor text are rejected here, so no raw
            // bytes are sent for them.
            throw new NotSupportedException(
                $"Anthropic cannot inline '{mediaType}' document attachments.");
        }

        // FileName becomes the title; a null name leaves a title property holding JSON null.
        return Document(source, attachment.FileName);
    }

    /// <summary>A tool-produced part as a Messages content block.</summary>
    public static JsonObject BuildToolPart(SentToolPart part) => part switch
    {
        SentImage image => Image(
            image.MediaType,
            Convert.ToBase64String(image.Data.Span, Base64FormattingOptions.None)),
        SentFile { IsPdf: true } file => Document(
            new JsonObject
            {
                ["type"] = "base64",
                ["media_type"] = "application/pdf",
                ["data"] = Convert.ToBase64String(
                    file.Data.Span, Base64FormattingOptions.None),
            },
            file.FileName),
        SentFile file => Document(
            new JsonObject
            {
                ["type"] = "text",
                ["media_type"] = "text/plain",
                ["data"] = Encoding.UTF8.GetString(file.Data.Span),
            },
            file.FileName),
        _ => throw new InvalidOperationException(
            "Anthropic tool results do not carry this part natively."),
    };

    private static JsonObject Image(string mediaType, string data) => new()
    {
        ["type"] = "image",
        ["source"] = new JsonObject
        {
            ["type"] = "base64",
            ["media_type"] = mediaType,
            ["data"] = data,
        },
    };

    private static JsonObject Document(JsonObject source, string? title) => new()
    {
        ["type"] = "document",
        ["source"] = source,
        ["title"] = title,
    };
}
