#pragma warning disable RCS1046 // Asynchronous method name should end with 'Async'.

using System.Buffers;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Taldenix.Inference.Connect.LLM.Internal;

#region sent tool-output parts

/// <summary>A decoded <c>image/*</c> tool-output part, to be sent inline to a model that
///     declares <c>image</c>.</summary>
/// <param name="MediaType">The image media type (e.g. <c>image/png</c>).</param>
/// <param name="Data">The decoded image bytes.</param>
/// <param name="FileName">The resolved file name.</param>
internal sealed record SentImage(String MediaType, ReadOnlyMemory<Byte> Data, String FileName)
    : SentToolPart;

/// <summary>A decoded inline <i>non</i>-<c>image/*</c> file part.</summary>
/// <param name="MediaType">The file media type (e.g. <c>application/pdf</c>).</param>
/// <param name="Data">The decoded file bytes.</param>
/// <param name="FileName">The resolved file name.</param>
internal sealed record SentFile(String MediaType, ReadOnlyMemory<Byte> Data, String FileName)
    : SentToolPart
{
    /// <summary>Whether this is the <c>application/pdf</c> media type.</summary>
    public Boolean IsPdf =>
        this.MediaType is "application/pdf";
}

/// <summary>A resource-link descriptor (no payload fetched).</summary>
/// <param name="Uri">The link URI.</param>
/// <param name="Name">The display name.</param>
/// <param name="MediaType">The declared media type, if any.</param>
internal sealed record SentResourceLink(String Uri, String Name, String MediaType) : SentToolPart;

/// <summary>An embedded text-resource descriptor.</summary>
/// <param name="Uri">The resource URI.</param>
/// <param name="MediaType">The declared media type, if any.</param>
/// <param name="Text">The inline text.</param>
internal sealed record SentEmbeddedText(String Uri, String MediaType, String Text) : SentToolPart;

/// <summary>A structured (<c>structuredContent</c>) descriptor, rendered as JSON.</summary>
/// <param name="Value">The <c>JsonElement</c> of the structured value.</param>
internal sealed record SentStructured(JsonElement Value) : SentToolPart;

#endregion

#region the composed result

/// <summary>The composed, projected tool result: the representation handed to the model.</summary>
/// <param name="Parts">The ordered parts sent inline (text plus any file descriptors).</param>
/// <param name="IsError">Whether the tool reported an error.</param>
/// <param name="NativeErrorFlag">The raw native <c>isError</c> flag.</param>
/// <param name="Report">The provenance/size report of the projection, or <c>null</c>.</param>
internal sealed record ProjectedToolOutput(
    IReadOnlyList<SentToolPart> Parts, Boolean IsError, Boolean NativeErrorFlag,
    LlmToolOutputProjection? Report)
{
    /// <summary>The single rendered text of the projection: the text parts' text, joined.</summary>
    public String Text => String.Join("\n", Parts.OfType<SentText>().Select(part => part.Text));
}

#endregion
