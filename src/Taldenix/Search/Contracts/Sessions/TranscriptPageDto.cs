/*
 * Describes one transcript page with optional after/before sequences, a limit, an ordering flag
 * and a tool id.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record TranscriptPageDto(
    long? AfterSequence,
    long? BeforeSequence,
    int Limit,
    bool NewestFirst,
    string ToolId);
