/*
 * Copies the PDF bytes into native memory and opens them through Pdfium.RunAsync. On success the
 * buffer, document, form environment and info block pass to a PdfiumDocument, which frees them.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Taldenix.Common.Pdf;

namespace Taldenix.Common.Pdf.Pdfium;

/// <summary>Opens PDF documents with the PDFium library.</summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("windows")]
public sealed class PdfiumEngine : IPdfEngine
{
	/// <inheritdoc/>
	public bool IsAvailable => true;

	/// <inheritdoc/>
	public Task<PdfOpenResult> OpenAsync(ReadOnlyMemory<byte> bytes, string? password, CancellationToken cancellationToken) =>
		Pdfium.RunAsync(() => Open(bytes, password), cancellationToken);

	private static unsafe PdfOpenResult Open(ReadOnlyMemory<byte> bytes, string? password)
	{
		// At least one byte is allocated, so empty input still gets a buffer.
		IntPtr data = (IntPtr)NativeMemory.Alloc((nuint)Math.Max(1, bytes.Length));
		bytes.Span.CopyTo(new Span<byte>(data.ToPointer(), bytes.Length));
		IntPtr document = Pdfium.FPDF_LoadMemDocument64(data, (nuint)bytes.Length, password);
		if (document == IntPtr.Zero)
		{
			// Read before freeing; error 4 maps to PasswordRequired or IncorrectPassword,
			// depending on whether a password was given.
			uint error = (uint)Pdfium.FPDF_GetLastError().Value;
			NativeMemory.Free(data.ToPointer());
			if (error == 4u)
			{
				return new PdfOpenResult((password is null) ? PdfOpenStatus.PasswordRequired : PdfOpenStatus.IncorrectPassword, null);
			}

			throw new IOException("This file could not be opened as a PDF.");
		}

		// This block must outlive the form environment, so PdfiumDocument frees it on dispose.
		IntPtr info = (IntPtr)NativeMemory.AllocZeroed((nuint)280);
		*((int*)info) = 1;
		IntPtr form = Pdfium.FPDFDOC_InitFormFillEnvironment(document, info);

		return new PdfOpenResult(PdfOpenStatus.Opened, new PdfiumDocument(document, form, data, info));
	}
}
