/*
 * One extracted line of text paired with the box it occupies.
 */
namespace Taldenix.Common.Pdf;

public sealed record PdfTextLine(string Text, PdfRect Box);
