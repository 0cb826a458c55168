/*
 * These records describe an indexed chunk with its excerpt, location and optional vector, plus a
 * publication carrying chunks and an unavailable reason.
 */
using Taldenix.Search.Contracts;

namespace Taldenix.Search.Service.Indexing;

internal sealed record IndexChunk(
   MatchKind Match,
   long? StartByte,
   long? ByteLength,
   string Excerpt,
   SourceLocation Location,
   string? ModelFingerprint = null,
   float[]? Vector = null);

internal sealed record IndexPublication(
   IReadOnlyList<IndexChunk>? Chunks,
   string? UnavailableReason);
