/*
 * Immutable records describing one search result, where SearchHit bundles the content reference,
 * match kind, title, optional excerpt, source location, optional Git, conversation or memory
 * provenance, and the evidence behind the match.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Search.Contracts;

public sealed record SearchHit(
    IndexedContentReference Reference,
    SearchItemKind Kind,
    MatchKind Match,
    string Title,
    string? MediaType,
    string? Description,
    string? Excerpt,
    long? ExcerptOffset,
    SourceLocation Location,
    GitProvenance? Git,
    ConversationProvenance? Conversation,
    MemoryProvenance? Memory,
    SearchEvidence Evidence);

public sealed record ConversationProvenance(
    string Application,
    string ConversationId,
    string? ParentConversationId,
    string? SourceConversationId,
    string? EntryId,
    string? ToolCallId,
    string? Role,
    bool Archived,
    bool Cleared);

public sealed record MemoryProvenance(Guid MemoryId, long Revision);

/// <summary>
/// Similarity is nullable, so a hit can report a lexical match without any cosine score.
/// </summary>
public sealed record SearchEvidence(bool LexicalMatch, float? CosineSimilarity);
