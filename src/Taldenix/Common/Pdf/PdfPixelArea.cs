/*
 * Integer pixel rectangle choosing which part of a page RenderAsync draws.
 */
namespace Taldenix.Common.Pdf;

public sealed record PdfPixelArea(int X, int Y, int Width, int Height);
