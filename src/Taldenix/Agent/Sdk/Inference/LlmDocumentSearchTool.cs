using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Replaces open-ended vector-store/file-search configuration with required searchable collection scopes.
/// </summary>
public sealed record LlmDocumentSearchTool(IReadOnlyList<string> CollectionIds, int? MaxResults = null) : LlmHostedTool
{
    /// <summary>
    /// Re-declared so the positional value becomes an init property, letting "with" expressions and
    /// JSON change it.
    /// </summary>
    public int? MaxResults { get; init; } = MaxResults;

    /// <summary>
    /// JsonRequired makes JSON without collectionIds fail to deserialize rather than arrive as
    /// null.
    /// </summary>
    [JsonRequired]
    public IReadOnlyList<string> CollectionIds { get; init; } = CollectionIds;
}
