/*
 * A clickable box leading to a target page and optional vertical position.
 */
namespace Taldenix.Common.Pdf;

public sealed record PdfLink(PdfRect Box, int TargetPage, float? TargetTop);
