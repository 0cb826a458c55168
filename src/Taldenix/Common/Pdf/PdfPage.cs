/*
 * A page's width and height, plus an optional display label.
 */
namespace Taldenix.Common.Pdf;

public sealed record PdfPage(float Width, float Height, string? Label);
