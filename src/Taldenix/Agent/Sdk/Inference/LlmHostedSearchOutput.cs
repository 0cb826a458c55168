using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// The structured form of a web/social search return. Each <see cref="Sources"/> entry corresponds to a single result
/// returned by the underlying search service.
/// </summary>
public sealed record LlmHostedSearchOutput : LlmHostedToolOutput
{
    /// <summary>
    /// Positional-style constructor paired with Deconstruct below, so the record can be built and
    /// pattern-matched like a positional record.
    /// </summary>
    public LlmHostedSearchOutput(IReadOnlyList<LlmHostedSearchSource> Sources)
        => this.Sources = Sources;

    public IReadOnlyList<LlmHostedSearchSource> Sources { get; init; }

    public void Deconstruct(out IReadOnlyList<LlmHostedSearchSource> Sources)
        => Sources = this.Sources;
}

/// <summary>
/// One search result returned by a hosted search tool.
/// </summary>
public sealed record LlmHostedSearchSource
{
    public LlmHostedSearchSource(string Url, string? Title = null)
    {
        this.Title = Title;
        this.Url = Url;
    }

    public string? Title { get; init; }

    /// <summary>
    /// Deserialization fails when a source has no url, so every parsed source carries one; the
    /// null! initializer only satisfies the compiler.
    /// </summary>
    [JsonRequired]
    public string Url { get; init; } = null!;

    /// <summary>
    /// Fields of a source beyond url and title are kept here and written back on serialization.
    /// </summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }

    public void Deconstruct(out string Url, out string? Title)
    {
        Url = this.Url;
        Title = this.Title;
    }
}
