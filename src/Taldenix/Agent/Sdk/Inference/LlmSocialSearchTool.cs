/*
 * Options for a hosted search tool: lists of handles to allow or exclude (empty by default), an
 * optional date range, and two flags for image and video understanding.
 */
namespace Taldenix.Agent.Sdk.Inference;

public sealed record LlmSocialSearchTool : LlmHostedTool
{
    public IReadOnlyList<string> AllowedHandles { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ExcludedHandles { get; init; } = Array.Empty<string>();
    public DateOnly? FromDate { get; init; }
    public DateOnly? ToDate { get; init; }
    public bool IncludeImageUnderstanding { get; init; }
    public bool IncludeVideoUnderstanding { get; init; }
}
