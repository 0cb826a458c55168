/*
 * Immutable row record for one execution context; records compare by value, and their init-only
 * properties are fixed once constructed.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record ExecutionContextRowDto : TranscriptRowDto
{
    public Guid Id { get; init; }
    public Guid OwnerId { get; init; }
    public long Sequence { get; init; }
    public long StoreVersion { get; init; }
    /// <summary>
    /// Defaults to empty, so unset text reads as empty rather than null.
    /// </summary>
    public string Configuration { get; init; } = string.Empty;
    public string NativeHandle { get; init; } = string.Empty;
    public int ConfigurationFormatVersion { get; init; }
    public Guid? SourceContextId { get; init; }
}
