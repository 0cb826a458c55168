/*
 * Holds the Vertex target settings: project, location, Google authentication mode and cache
 * staging, all optional init properties.
 */
namespace Taldenix.Inference.Connect.LLM;

/// <summary>Vertex target configuration.</summary>
public sealed record LlmVertexConfiguration
{
    public string? ProjectId { get; init; }
    public string? Location { get; init; }
    public LlmGoogleAuthenticationMode AuthenticationMode { get; init; }
    public LlmVertexCacheStaging CacheStaging { get; init; }
}
