/*
 * Records for an image generation request. ImageSize needs both dimensions, and a request needs a
 * model and prompt, with optional sizing and sampling settings, Count defaulting to 1 and no
 * references.
 */
namespace Taldenix.Inference.Common.Image;

using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Media;

/// <summary>
/// JsonRequired makes System.Text.Json deserialization throw when Width or Height is absent.
/// </summary>
public sealed record ImageSize(
    [property: JsonRequired] int Width,
    [property: JsonRequired] int Height);

public sealed record ImageGenerationRequest
{
    public required string ModelId { get; init; }
    public required string Prompt { get; init; }
    public string? NegativePrompt { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public int Count { get; init; } = 1;
    public long? Seed { get; init; }
    public int? Steps { get; init; }
    public double? GuidanceScale { get; init; }
    public IReadOnlyList<InferenceMediaSource> References { get; init; } = [];
}
