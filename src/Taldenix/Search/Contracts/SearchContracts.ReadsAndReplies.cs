/*
 * Records for search results, ranged reads of indexed content, errors and replies, plus one shared
 * JSON setup for serializing them. SearchReply carries a value, an error or both.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Search.Contracts;

public sealed record SearchResult(
    IReadOnlyList<SearchHit> Hits,
    IReadOnlyList<SourceCoverage> Coverage,
    bool HasMore);

public sealed record IndexedReadRequest(
    IndexedContentReference Reference,
    long Offset,
    int MaxBytes,
    SearchDomain Domain)
{
    public string? AccountKey { get; init; }
}

public sealed record IndexedReadResult(
    IndexedContentReference Reference,
    IndexedReadState State,
    long Offset,
    string Text,
    int BytesReturned,
    long? TotalBytes,
    long? NextOffset,
    bool Complete);

public sealed record SearchError(SearchErrorKind Kind, string Message, string? Field = null);

public sealed record SearchReply<T>(T? Value, SearchError? Error);

public static class SearchJson
{
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        // Web defaults give camelCase names and case-insensitive reads; enums travel as camelCase
        // strings with numbers rejected, and reads enforce nullable annotations and required
        // constructor parameters.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            RespectNullableAnnotations = true,
            RespectRequiredConstructorParameters = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) }
        };
        // Freezing the options fills in the default type resolver first, so the shared instance
        // can serialize at once and cannot be altered later.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
