/*
 * Engine for systems without PDF support: IsAvailable is false and opening throws.
 */
namespace Taldenix.Common.Pdf;

public sealed class UnavailablePdfEngine : IPdfEngine
{
    public const string Message = "PDF preview is not available on this operating system.";

    public bool IsAvailable => false;

    /// <summary>
    /// Throws PlatformNotSupportedException carrying Message.
    /// </summary>
    public Task<PdfOpenResult> OpenAsync(ReadOnlyMemory<byte> bytes, string? password, CancellationToken cancellationToken)
        => throw new PlatformNotSupportedException(Message);
}
