/*
 * Opens PDF bytes, with an optional password, into a status-tagged result.
 */
namespace Taldenix.Common.Pdf;

public interface IPdfEngine
{
    bool IsAvailable { get; }
    Task<PdfOpenResult> OpenAsync(ReadOnlyMemory<byte> bytes, string? password, CancellationToken cancellationToken);
}
