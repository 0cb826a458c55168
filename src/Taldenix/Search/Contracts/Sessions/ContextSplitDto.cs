/*
 * Record describing split context data; its record equality compares byte arrays by reference, not
 * content.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record ContextSplitDto(
    string FormatKind,
    int FormatVersion,
    byte[] Header,
    int? EntriesOffset,
    byte[][] Entries,
    byte[][] EntryHashes,
    int Length,
    byte[] Sha256);
