/*
 * Floating-point rectangle given by its left and top edges and its size.
 */
namespace Taldenix.Common.Pdf;

public sealed record PdfRect(float Left, float Top, float Width, float Height);
