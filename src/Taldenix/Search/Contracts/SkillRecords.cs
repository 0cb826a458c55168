/*
 * Lists the coverage states a source can be in, written to JSON as names, and pairs one with a
 * source ID and an optional reason.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Search.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<CoverageState>))]
public enum CoverageState
{
    Unknown,
    Pending,
    Scanning,
    Indexing,
    Ready,
    Stale,
    Paused,
    Error,
    PermissionFailure,
    Remote,
    Unsupported,
    Merging,
    DeletedOrArchived,

    // Other names the callers use for the same states.
    Complete = Ready,
    Indexed = Ready,
    Available = Ready,
    Unavailable = Unknown
}

public sealed record SourceCoverage(Guid SourceId, CoverageState State, string? Reason);
