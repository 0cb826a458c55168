/*
 * Immutable record carrying one item's inputs for indexing; Sha256 and Transcript are optional and
 * default to null.
 */
using Taldenix.Search.Contracts;

namespace Taldenix.Search.Service.Processing;

internal sealed record IndexInput(
    string Title,
    string MediaType,
    SourceLocation Location,
    string Text,
    byte[] Bytes,
    string? Sha256 = null,
    string? Transcript = null);
