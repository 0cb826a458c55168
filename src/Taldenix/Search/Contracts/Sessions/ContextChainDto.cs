/*
 * Record bundling a context delta row with integer indexes and raw byte entries.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record ContextChainDto(
    ContextDeltaRowDto Delta,
    int[] Indexes,
    byte[][] Entries);
