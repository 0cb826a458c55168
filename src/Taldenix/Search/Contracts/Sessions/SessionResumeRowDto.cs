/*
 * Sealed record adding only a session Guid to the inherited transcript row fields.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record SessionResumeRowDto : TranscriptRowDto
{
    public Guid Id { get; init; }
}
