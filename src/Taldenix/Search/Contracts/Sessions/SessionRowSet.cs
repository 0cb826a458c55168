using System.Collections.Generic;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// Transcript rows returned by a session read.
/// </summary>
public sealed record SessionRowSet(IReadOnlyList<TranscriptRowDto> Rows);
