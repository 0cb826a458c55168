/*
 * Holds seven InferenceSupport values, one for each file operation from upload through deletion
 * and public URLs, each set only during initialization.
 */
using System.Text.Json;
using Taldenix.Inference.Common;

namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmFileCapabilities
{
    public InferenceSupport Upload { get; init; }
    public InferenceSupport List { get; init; }
    public InferenceSupport Get { get; init; }
    public InferenceSupport Download { get; init; }
    public InferenceSupport Delete { get; init; }
    /// <summary>
    /// Set separately from Download, so the two values can differ.
    /// </summary>
    public InferenceSupport TextDownload { get; init; }
    public InferenceSupport PublicUrls { get; init; }
}
