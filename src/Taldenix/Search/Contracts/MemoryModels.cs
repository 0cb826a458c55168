/*
 * Requests to save a new memory or update one at an expected revision.
 */
namespace Taldenix.Search.Contracts;

public sealed record MemorySave(Guid MutationId, string AccountKey, string Title, string Text);
public sealed record MemoryUpdate(Guid MutationId, string AccountKey, Guid MemoryId, long ExpectedRevision, string Title, string Text);
