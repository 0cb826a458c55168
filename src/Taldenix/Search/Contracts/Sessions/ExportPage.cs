namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// One page of a prepared export. NextOffset is the first row the
/// following page holds, and no value when the page leaves the rows
/// done.
/// </summary>
public sealed record ExportPage(IReadOnlyList<TranscriptRowDto> Rows, long? NextOffset);
