/*
 * Immutable records that describe background resources: per-owner backend coverage, a revisioned
 * snapshot of the resource set, change notices, and the cursor range and read results for resource
 * output.
 */
namespace Taldenix.Agent.Sdk;

public sealed record BackgroundCoverage(
    ResourceOwner Owner,
    string Backend,
    OperationSupport Support,
    string? Diagnostic = null);

public sealed record BackgroundResourceSetSnapshot(
    Guid? SessionId,
    long Revision,
    IReadOnlyList<BackgroundResourceSnapshot> Resources,
    IReadOnlyList<BackgroundCoverage> Coverage);

/// <summary>
/// Each change carries the affected key together with a full set snapshot, not just the change
/// kind.
/// </summary>
public sealed record BackgroundResourceChanged(
    long Revision,
    BackgroundResourceChange Kind,
    BackgroundResourceKey Key,
    BackgroundResourceSetSnapshot Snapshot);

/// <summary>
/// Diagnostic defaults to null, so callers may omit it.
/// </summary>
public sealed record BackgroundOutputAvailability(
    BackgroundResourceKey Key,
    long Revision,
    OperationSupport Support,
    bool OriginalStartAvailable,
    string EarliestCursor,
    string LatestCursor,
    bool Closed,
    string? Diagnostic = null);

public sealed record BackgroundOutputRead(
    BackgroundOutputStatus Status,
    ReadOnlyMemory<byte> Data,
    BackgroundOutputChannel Channel,
    string NextCursor,
    string EarliestCursor,
    bool Closed,
    string? Diagnostic = null);
