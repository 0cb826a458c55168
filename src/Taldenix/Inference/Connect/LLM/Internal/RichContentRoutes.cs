/*
 * Fixed tables stating how each provider route carries rich content: natively, as text, or left
 * unset. Responses, Anthropic and BedrockConverse share CommonImageTypes and differ only in how
 * they carry the error flag, structured content and empty content. GeminiFunctionResponse is built
 * by copying TextOnly and overriding some of its fields.
 */
namespace Taldenix.Inference.Connect.LLM.Internal;
using System.Collections.Frozen;
using Taldenix.Inference.Common;

/// <summary>Exact provider capability routes for current rich-content adapters.</summary>
internal static class RichContentRoutes {
	/// <summary>
	/// Ordinal comparison makes matching case-sensitive, so a lookup of "image/PNG" finds nothing.
	/// </summary>
	internal static readonly FrozenSet<string> CommonImageTypes = FrozenSet.ToFrozenSet<string>(["image/png", "image/jpeg", "image/gif", "image/webp"], StringComparer.Ordinal);
	public static LlmRichContentSupported Responses { get; } = new() { Images = LlmRichContentCarriage.Native, ImageMediaTypes = CommonImageTypes, PdfDocuments = LlmRichContentCarriage.Native, TextDocuments = LlmRichContentCarriage.Native, ResourceLinks = LlmRichContentCarriage.Text, EmbeddedTextResources = LlmRichContentCarriage.Text, StructuredContent = LlmRichContentCarriage.Text, ErrorFlag = LlmRichContentCarriage.Text, PreservesOrder = InferenceSupport.Supported, AllowsEmpty = InferenceSupport.Supported };
	/// <summary>
	/// Differs from Responses only in carrying the error flag natively.
	/// </summary>
	public static LlmRichContentSupported Anthropic { get; } = new() { Images = LlmRichContentCarriage.Native, ImageMediaTypes = CommonImageTypes, PdfDocuments = LlmRichContentCarriage.Native, TextDocuments = LlmRichContentCarriage.Native, ResourceLinks = LlmRichContentCarriage.Text, EmbeddedTextResources = LlmRichContentCarriage.Text, StructuredContent = LlmRichContentCarriage.Text, ErrorFlag = LlmRichContentCarriage.Native, PreservesOrder = InferenceSupport.Supported, AllowsEmpty = InferenceSupport.Supported };
	/// <summary>
	/// Carries structured content natively, and AllowsEmpty is not set, so it keeps the type's
	/// default rather than Supported.
	/// </summary>
	public static LlmRichContentSupported BedrockConverse { get; } = new() { Images = LlmRichContentCarriage.Native, ImageMediaTypes = CommonImageTypes, PdfDocuments = LlmRichContentCarriage.Native, TextDocuments = LlmRichContentCarriage.Native, ResourceLinks = LlmRichContentCarriage.Text, EmbeddedTextResources = LlmRichContentCarriage.Text, StructuredContent = LlmRichContentCarriage.Native, ErrorFlag = LlmRichContentCarriage.Native, PreservesOrder = InferenceSupport.Supported };
	/// <summary>
	/// Images, image media types and PDF documents are left unset, so this route declares no native
	/// image or PDF carriage.
	/// </summary>
	public static LlmRichContentSupported TextOnly { get; } = new() { TextDocuments = LlmRichContentCarriage.Text, ResourceLinks = LlmRichContentCarriage.Text, EmbeddedTextResources = LlmRichContentCarriage.Text, StructuredContent = LlmRichContentCarriage.Text, ErrorFlag = LlmRichContentCarriage.Text, PreservesOrder = InferenceSupport.Supported, AllowsEmpty = InferenceSupport.Supported };
	/// <summary>
	/// Omits image/gif from the image types, marks order as not preserved, and keeps AllowsEmpty as
	/// Supported from TextOnly.
	/// </summary>
	public static LlmRichContentSupported GeminiFunctionResponse { get; } = TextOnly with { Images = LlmRichContentCarriage.Native, ImageMediaTypes = FrozenSet.ToFrozenSet<string>(["image/png", "image/jpeg", "image/webp"], StringComparer.Ordinal), PdfDocuments = LlmRichContentCarriage.Native, ErrorFlag = LlmRichContentCarriage.Native, PreservesOrder = InferenceSupport.Unsupported };
}
