/*
 * Turns one tool result into the parts actually sent to a model, given what the transport route
 * and the selected model can each carry, plus a report of what happened to each piece. Project
 * walks the output's parts in order: text is sent as-is, while binary and resource parts go
 * through Binary and Resource, which either append a sent part or return an omission. Each omitted
 * part leaves a bracketed placeholder text in the sent list, worded by OmissionReason. The error
 * flag and any structured content are projected separately and reported beside the part list.
 */
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class ToolOutputProjector
{
    /// <summary>
    /// Added as the first sent text when the model's error flag is carried as Text, so the model
    /// still learns that the tool failed.
    /// </summary>
    public const string ErrorMarker = "[Tool error]";
    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static ProjectedToolOutput Project(
        LlmToolOutput output, LlmRichContentSupported route,
        LlmRichContentSupported model)
    {
        ArgumentNullException.ThrowIfNull(output);
        List<SentToolPart> sent = [];
        List<LlmToolPartProjection> parts = new(output.Parts.Count);
        bool truncated = false;
        LlmToolPartProjection error =
            new(LlmToolPartDelivery.Delivered, null);
        if (output.IsError)
        {
            // The marker is added before any part, so it comes first in the sent sequence. Native
            // carriage leaves signalling to the IsError flag returned with the result. Any other
            // carriage that is not Text is reported through Omit.
            switch (model.ErrorFlag)
            {
                case LlmRichContentCarriage.Native:
                    error = new(LlmToolPartDelivery.Delivered, null);
                    truncated = true;
                    break;
                case LlmRichContentCarriage.Text:
                    error = new(LlmToolPartDelivery.Converted, null);
                    sent.Add(new SentText(ErrorMarker));
                    break;
                default:
                    error = Omit(route.ErrorFlag);
                    break;
            }
        }

        for (int index = 0; index < output.Parts.Count; index++)
        {
            LlmToolOutputPart part = output.Parts[index];
            // One report entry is added per part, in order, so report index i matches
            // output.Parts[i], and the transcript writer relies on that. Session resources throw
            // rather than being omitted. Unknown part types, including null entries, fall to the
            // InvalidContent arm.
            LlmToolPartProjection result = part switch
            {
                LlmToolOutputText text => Add(
                    sent, new SentText(text.Text), LlmToolPartDelivery.Delivered),
                LlmToolOutputBinary binary => Binary(
                    sent, binary.Kind, binary.MediaType, binary.Data,
                    binary.FileName, route, model),
                LlmToolOutputResource resource => Resource(sent, resource, route, model),
                LlmToolOutputSessionResource => throw new NotSupportedException(
                    "This route cannot materialize workspace tool content."),
                _ => new(
                    LlmToolPartDelivery.Omitted, LlmToolPartOmission.InvalidContent),
            };
            parts.Add(result);
            // The placeholder stands where the dropped part would have been, e.g. "[Content[1]:
            // The selected model does not support tool-result images. This content was not
            // supplied to the model.]".
            if (result.Delivery == LlmToolPartDelivery.Omitted)
            {
                sent.Add(new SentText(
                    $"[Content[{index}]: {OmissionReason(part, result.Omission)} " +
                    "This content was not supplied to the model.]"));
            }
        }

        // When any text part exists, structured content is reported as omitted with no reason and
        // is not sent. Only a JSON object is accepted. Clone detaches the element from the
        // document behind the output. An omitted structured value adds no placeholder text.
        LlmToolPartProjection? structured = output.StructuredContent is not { } value
            ? null
            : output.Parts.Any(part => part is LlmToolOutputText)
                ? new LlmToolPartProjection(LlmToolPartDelivery.Omitted, null)
                : value.ValueKind != JsonValueKind.Object
                    ? new LlmToolPartProjection(
                        LlmToolPartDelivery.Omitted, LlmToolPartOmission.InvalidContent)
                    : model.StructuredContent switch
                    {
                        LlmRichContentCarriage.Native => Add(
                            sent, new SentStructured(value.Clone()),
                            LlmToolPartDelivery.Delivered),
                        LlmRichContentCarriage.Text => Add(
                            sent,
                            new SentText(JsonSerializer.Serialize(value, Relaxed)),
                            LlmToolPartDelivery.Converted),
                        _ => Omit(route.StructuredContent),
                    };
        return new ProjectedToolOutput(sent, output.IsError, truncated,
            new LlmToolOutputProjection(parts, structured, error));
    }

    /// <summary>
    /// A resource with both Data and BodyKind is handled as binary, with a default media type and a
    /// name from Name or the URI's last segment. A Text body becomes embedded text. Anything else,
    /// including Data without a BodyKind, is treated as a link.
    /// </summary>
    private static LlmToolPartProjection Resource(
        List<SentToolPart> sent, LlmToolOutputResource resource,
        LlmRichContentSupported route, LlmRichContentSupported model)
    {
        if (string.IsNullOrWhiteSpace(resource.Uri) ||
            (resource.Text is not null && resource.Data is not null))
        {
            return new(LlmToolPartDelivery.Omitted, LlmToolPartOmission.InvalidContent);
        }
        if (resource is { Data: { } data, BodyKind: { } bodyKind })
        {
            string mediaType = resource.MediaType ?? "application/octet-stream";
            return Binary(sent, bodyKind, mediaType, data,
                resource.Name ?? FileNameOf(resource.Uri), route, model);
        }

        if (resource.Text is { } text)
        {
            return model.EmbeddedTextResources switch
            {
                LlmRichContentCarriage.Native => Add(
                    sent, new SentEmbeddedText(
                        resource.Uri, resource.MediaType, text),
                    LlmToolPartDelivery.Delivered),
                LlmRichContentCarriage.Text => Add(
                    sent, new SentText($"[Resource: {resource.Uri}]\n{text}"),
                    LlmToolPartDelivery.Converted),
                _ => Omit(route.EmbeddedTextResources),
            };
        }
        return model.ResourceLinks switch
        {
            LlmRichContentCarriage.Native => Add(
                sent, new SentResourceLink(
                    resource.Uri, resource.Name, resource.MediaType),
                LlmToolPartDelivery.Delivered),
            LlmRichContentCarriage.Text => Add(
                sent,
                new SentText($"[Resource link: {resource.Name ?? resource.Uri}] {resource.Uri}"),
                LlmToolPartDelivery.Converted),
            _ => Omit(route.ResourceLinks),
        };
    }

    /// <summary>
    /// Checks run in order: empty data, the model's byte limit, then kind and media type. An image
    /// whose media type is not in the model's list is reported as UnsupportedByRoute. Audio, other
    /// kinds and documents that are neither PDF nor text are always omitted, with the reason
    /// decided from the route.
    /// </summary>
    private static LlmToolPartProjection Binary(
        List<SentToolPart> sent, LlmBinaryKind kind, string mediaType,
        ReadOnlyMemory<byte> data, string? fileName,
        LlmRichContentSupported route, LlmRichContentSupported model)
    {
        if (data.IsEmpty)
        {
            return new(LlmToolPartDelivery.Omitted, LlmToolPartOmission.Empty);
        }
        if (model.MaxBinaryBytes is { } max && data.Length > max)
        {
            return new(LlmToolPartDelivery.Omitted,
                LlmToolPartOmission.InvalidContent);
        }

        return kind switch
        {
            LlmBinaryKind.Image => model.Images != LlmRichContentCarriage.Native
                ? Omit(route.Images)
                : !model.ImageMediaTypes.Contains(mediaType)
                    ? new(LlmToolPartDelivery.Omitted,
                        LlmToolPartOmission.UnsupportedByRoute)
                    : Add(sent, new SentImage(mediaType, data, fileName),
                        LlmToolPartDelivery.Delivered),
            LlmBinaryKind.Document when mediaType == "application/pdf" =>
                model.PdfDocuments != LlmRichContentCarriage.Native
                    ? Omit(route.PdfDocuments)
                    : Add(sent, new SentFile(
                        mediaType, data, fileName ?? "document.pdf"),
                        LlmToolPartDelivery.Delivered),
            LlmBinaryKind.Document when
                LlmToolOutputResource.IsTextMediaType(mediaType) =>
                    TryDecode(data, out string text) ? model.TextDocuments switch
                    {
                        LlmRichContentCarriage.Native => Add(
                            sent, new SentFile(
                                mediaType, data, fileName ?? "document.txt"),
                            LlmToolPartDelivery.Delivered),
                        LlmRichContentCarriage.Text => Add(
                            sent, model.EmbeddedTextResources ==
                                LlmRichContentCarriage.Native
                                ? new SentEmbeddedText(
                                    "file:///" + (fileName ?? "document.txt"),
                                    mediaType, text)
                                : new SentText(
                                    $"[File: {fileName ?? "document.txt"}]\n{text}"),
                            LlmToolPartDelivery.Converted),
                        _ => Omit(route.TextDocuments),
                    } : new(
                        LlmToolPartDelivery.Omitted, LlmToolPartOmission.InvalidContent),
            LlmBinaryKind.Audio => Omit(route.Audio),
            _ => Omit(route.OtherBinary),
        };
    }

    private static LlmToolPartProjection Add(
        List<SentToolPart> sent, SentToolPart part,
        LlmToolPartDelivery delivery)
    {
        sent.Add(part);
        return new LlmToolPartProjection(delivery, null);
    }

    /// <summary>
    /// Blames the route only when it cannot carry the content at all. For example, a route that
    /// carries images paired with a model that does not gives UnsupportedByModel.
    /// </summary>
    private static LlmToolPartProjection Omit(LlmRichContentCarriage routeCarriage) =>
        new(LlmToolPartDelivery.Omitted,
            routeCarriage == LlmRichContentCarriage.Unsupported
                ? LlmToolPartOmission.UnsupportedByRoute
                : LlmToolPartOmission.UnsupportedByModel);

    /// <summary>
    /// The binary kind comes from a binary part or from a resource with a binary body, and it
    /// selects the wording. Any omission other than the three named cases, including null, reads as
    /// invalid content.
    /// </summary>
    private static string OmissionReason(
        LlmToolOutputPart part, LlmToolPartOmission? omission)
    {
        LlmBinaryKind? kind = part is LlmToolOutputBinary { Kind: var value } ? value
            : part is LlmToolOutputResource { Data: not null, BodyKind: { } resourceKind }
                ? resourceKind
                : null;
        return omission switch
        {
            LlmToolPartOmission.UnsupportedByModel => kind switch
            {
                LlmBinaryKind.Image => "The selected model does not support tool-result images.",
                LlmBinaryKind.Document => "The selected model does not support tool-result documents.",
                _ => "The selected model does not support this content.",
            },
            LlmToolPartOmission.UnsupportedByRoute => kind switch
            {
                LlmBinaryKind.Image => "The transport cannot carry tool-result images.",
                LlmBinaryKind.Document => "The transport cannot carry this tool-result document.",
                null when part is LlmToolOutputResource => "The transport cannot carry this resource.",
                _ => "The transport cannot carry this binary kind.",
            },
            LlmToolPartOmission.Empty => "The transport cannot carry an empty attachment.",
            _ => "The tool content is invalid.",
        };
    }

    /// <summary>
    /// The encoding throws on invalid bytes instead of substituting replacement characters; the
    /// exception becomes a false result with an empty string.
    /// </summary>
    private static bool TryDecode(ReadOnlyMemory<byte> data, out string text)
    {
        try
        {
            text = new System.Text.UTF8Encoding(false, true)
                .GetString(data.Span);
            return true;
        }
        catch (System.Text.DecoderFallbackException)
        {
            text = string.Empty;
            return false;
        }
    }

    private static string FileNameOf(string uri) =>
        uri.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()
        is { Length: > 0 } name ? name : "resource";
}
