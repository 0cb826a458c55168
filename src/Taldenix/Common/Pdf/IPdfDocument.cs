/*
 * Contract for an opened PDF: page and bookmark lists are available at once, and rendering, text,
 * links and bookmark positions are fetched asynchronously per page.
 */
namespace Taldenix.Common.Pdf;

public interface IPdfDocument : IAsyncDisposable
{
    IReadOnlyList<PdfPage> Pages { get; }
    IReadOnlyList<PdfBookmark> Bookmarks { get; }
    /// <summary>
    /// Produces a bitmap of the given pixel area of one page at the given scale.
    /// </summary>
    Task<PdfBitmap> RenderAsync(int pageIndex, double scale, PdfPixelArea area, CancellationToken cancellationToken);
    Task<IReadOnlyList<PdfTextLine>> TextAsync(int pageIndex, CancellationToken cancellationToken);
    Task<IReadOnlyList<PdfLink>> LinksAsync(int pageIndex, CancellationToken cancellationToken);
    Task<float?> BookmarkTopAsync(int bookmarkId, CancellationToken cancellationToken);
}
