/*
 * Immutable record holding extracted text, its TextRegion list, and strings marked unavailable.
 */
using Taldenix.Search.Platform;

namespace Taldenix.Search.Service.Processing;

internal sealed record ExtractedContent(
    string Text,
    IReadOnlyList<TextRegion> Regions,
    IReadOnlyList<string> Unavailable);
