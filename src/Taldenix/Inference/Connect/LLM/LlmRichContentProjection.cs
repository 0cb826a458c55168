/*
 * Describes how a target can carry each kind of rich tool-result content, then narrows that
 * description for one connection and model. For applies connection-wide capability overrides first
 * and model-specific overrides second, so either level can switch images or documents off but
 * neither can switch them back on. The two projection records hold the chosen delivery and an
 * optional omission for each output part, for structured content and for the error flag.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

internal sealed record LlmRichContentSupported
{
    public LlmRichContentCarriage Images { get; init; }
    public IReadOnlySet<string> ImageMediaTypes { get; init; } = FrozenSet<string>.Empty;
    public LlmRichContentCarriage PdfDocuments { get; init; }
    public LlmRichContentCarriage TextDocuments { get; init; }
    public LlmRichContentCarriage Audio { get; init; }
    public LlmRichContentCarriage OtherBinary { get; init; }
    public LlmRichContentCarriage ResourceLinks { get; init; }
    public LlmRichContentCarriage EmbeddedTextResources { get; init; }
    public LlmRichContentCarriage StructuredContent { get; init; }
    public LlmRichContentCarriage ErrorFlag { get; init; }
    public InferenceSupport PreservesOrder { get; init; }
    public InferenceSupport AllowsEmpty { get; init; }
    public long? MaxBinaryBytes { get; init; }

    /// <summary>
    /// If modelId is null or has no entry in ModelCapabilityOverrides, only the connection-level
    /// restriction applies.
    /// </summary>
    internal LlmRichContentSupported For(LlmConnection connection, string? modelId)
    {
        var result = Restrict(connection.CapabilityOverrides?.SupportsToolResultImages, connection.CapabilityOverrides?.SupportsToolResultDocuments);
        return modelId is not null && connection.ModelCapabilityOverrides.TryGetValue(modelId, out var model) ? result.Restrict(model.SupportsToolResultImages, model.SupportsToolResultDocuments) : result;
    }

    /// <summary>
    /// Only an explicit Unsupported changes anything: null or any other value keeps the current
    /// carriage. A documents value of Unsupported turns off both PDF and text documents together.
    /// </summary>
    internal LlmRichContentSupported Restrict(InferenceSupport? images, InferenceSupport? documents) => this with { Images = images == InferenceSupport.Unsupported ? LlmRichContentCarriage.Unsupported : Images, PdfDocuments = documents == InferenceSupport.Unsupported ? LlmRichContentCarriage.Unsupported : PdfDocuments, TextDocuments = documents == InferenceSupport.Unsupported ? LlmRichContentCarriage.Unsupported : TextDocuments };
}

internal sealed record LlmToolPartProjection(LlmToolPartDelivery Delivery, LlmToolPartOmission? Omission = null);
internal sealed record LlmToolOutputProjection(IReadOnlyList<LlmToolPartProjection> Parts, LlmToolPartProjection StructuredContent, LlmToolPartProjection ErrorFlag);
