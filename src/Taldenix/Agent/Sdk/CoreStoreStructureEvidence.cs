using System.Collections.Immutable;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Structural evidence produced by the store reader.  Values aren't computed here; the reader
/// returns the engine, its build, the applied and known migrations and the version the store is
/// readable from.
/// </summary>
public sealed record CoreStoreStructureEvidence(
    string Engine,
    string ReaderBuildId,
    ImmutableArray<string> AppliedMigrations,
    ImmutableArray<string> KnownMigrations,
    string ReadableFrom);
