/*
 * Wraps a single preview record row as an immutable result value.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record PreviewResult(
    PreviewRecordRowDto Preview);
