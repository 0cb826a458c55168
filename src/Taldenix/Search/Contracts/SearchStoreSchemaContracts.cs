namespace Taldenix.Search.Contracts;

/// <summary>
/// Schema a reader build declares: its engine, build digest and the migrations it knows, carried on
/// a probe request.
/// </summary>
public sealed record SearchStoreReaderSchema(
    string Engine,
    string BuildDigest,
    IReadOnlyList<string> KnownMigrations);

/// <summary>
/// Schema found in a checked store, set beside the reader's known migrations for comparison.
/// ReadableFrom is null where the store recorded none or the probe does not read it.
/// </summary>
public sealed record SearchStoreSchemaEvidence(
    string Engine,
    string ReaderBuildDigest,
    IReadOnlyList<string> AppliedMigrations,
    IReadOnlyList<string> KnownMigrations,
    string? ReadableFrom);
