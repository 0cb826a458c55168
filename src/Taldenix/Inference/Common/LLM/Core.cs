/*
 * Tool output shapes for the LLM layer: binary and resource parts, and a container with parts,
 * optional structured JSON and an error flag.
 */
namespace Taldenix.Inference.Common.LLM;

using System.Text.Json;

public sealed record LlmToolOutputBinary(
    LlmBinaryKind Kind,
    string MediaType,
    ReadOnlyMemory<byte> Data,
    string? FileName = null) : LlmToolOutputPart;

public sealed record LlmToolOutputResource(
    string Uri) : LlmToolOutputPart
{
    public string? Name { get; init; }
    public string? MediaType { get; init; }
    public string? Text { get; init; }
    public ReadOnlyMemory<byte>? Data { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public LlmBinaryKind? BodyKind => Data is null ? null : KindOf(MediaType);

    /// <summary>
    /// Tests image, then document, then audio, so a null media type falls through to Other. The pdf
    /// and json comparisons are case-sensitive, unlike the prefix tests.
    /// </summary>
    private static LlmBinaryKind KindOf(string? mediaType)
        => mediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true ? LlmBinaryKind.Image
         : mediaType == "application/pdf" || IsTextMediaType(mediaType ?? "") ? LlmBinaryKind.Document
         : mediaType?.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) == true ? LlmBinaryKind.Audio
         : LlmBinaryKind.Other;

    public static bool IsTextMediaType(string mediaType) =>
        mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
       || mediaType == "application/json";
}

public sealed record LlmToolOutput
{
    public IReadOnlyList<LlmToolOutputPart> Parts { get; init; } = [];
    public JsonElement? StructuredContent { get; init; }
    public bool IsError { get; init; }

    public static LlmToolOutput FromText(string text, bool isError = false) =>
        new() { Parts = [new LlmToolOutputText(text)], IsError = isError };
}
