/*
 * One outline entry, optionally tied to a page, forming a tree through Children.
 */
namespace Taldenix.Common.Pdf;

public sealed record PdfBookmark(int Id, string? Title, int? Page, IReadOnlyList<PdfBookmark> Children);
