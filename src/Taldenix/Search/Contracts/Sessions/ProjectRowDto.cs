/*
 * Holds one project's stored values as an immutable record that extends the inherited transcript
 * row; properties are init-only, so changes need a with-expression copy.
 */
namespace Taldenix.Search.Contracts.Sessions;

/// <summary>A source row for a project.</summary>
public sealed record ProjectRowDto : TranscriptRowDto
{
    public Guid Id { get; init; }
    /// <summary>
    /// This string and the other non-nullable strings default to empty, so a row built without them
    /// never holds null.
    /// </summary>
    public string AccountKey { get; init; } = string.Empty;
    public string? AgentName { get; init; }
    public string? Icon { get; init; }
    public string? Color { get; init; }
    public long Position { get; init; }
    public long Revision { get; init; }
    public string Name { get; init; } = string.Empty;
    public string WorkingDirectory { get; init; } = string.Empty;
    public string? Directories { get; init; }
    public string? Instructions { get; init; }
    public string? DefaultModel { get; init; }
    /// <summary>
    /// Null means no value was supplied, which stays distinct from zero.
    /// </summary>
    public int? FilePermission { get; init; }
    public bool Archived { get; init; }
}
