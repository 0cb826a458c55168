/*
 * Holds a rendered image as width, height and raw pixel bytes.
 */
namespace Taldenix.Common.Pdf;

public sealed record PdfBitmap(int Width, int Height, byte[] Rgba);
