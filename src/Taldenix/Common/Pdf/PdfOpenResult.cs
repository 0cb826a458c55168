/*
 * Pairs the open status with a document that may be null.
 */
namespace Taldenix.Common.Pdf;

public sealed record PdfOpenResult(PdfOpenStatus Status, IPdfDocument? Document);
