/*
 * Two immutable records with value equality: a move's state snapshot with byte counts, and its
 * outcome.
 */
namespace Taldenix.Agent.Host.Core;

public sealed record DataStoreMoveState(string Location, string Phase, long BytesCopied, long BytesTotal, string? Problem);

public sealed record DataStoreMoveResult(bool Moved, string? Problem);
