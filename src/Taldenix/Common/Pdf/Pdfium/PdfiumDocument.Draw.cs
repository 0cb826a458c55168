using System.Runtime.InteropServices;

namespace Taldenix.Common.Pdf.Pdfium;

sealed internal partial class PdfiumDocument
{
	/// <summary>PDFium's flag that draws annotation appearances along with the page.</summary>
	private const int RenderAnnotations = 0x01;

	/// <summary>
	/// Renders the page at <paramref name="scale"/> pixels per point onto a white tile and returns
	/// the pixels of <paramref name="area"/> as RGBA; form fields are drawn over the page. Null when
	/// PDFium cannot make the bitmap.
	/// </summary>
	private unsafe PdfBitmap? Draw(IntPtr page, int pageIndex, double scale, PdfPixelArea area)
	{
		int width = (int)Math.Round(Pages[pageIndex].Width * scale);
		int height = (int)Math.Round(Pages[pageIndex].Height * scale);
		var bitmap = Pdfium.FPDFBitmap_Create(area.Width, area.Height, 1);
		if (bitmap == IntPtr.Zero)
		{
			return null;
		}

		try
		{
			Pdfium.FPDFBitmap_FillRect(bitmap, 0, 0, area.Width, area.Height, new CULong(0xFFFF_FFFF));
			// The page is placed so that the area's top-left pixel lands at the tile's origin.
			Pdfium.FPDF_RenderPageBitmap(bitmap, page, -area.X, -area.Y, width, height, 0, RenderAnnotations);
			Pdfium.FPDF_FFLDraw(form, bitmap, page, -area.X, -area.Y, width, height, 0, RenderAnnotations);
			byte* buffer = (byte*)Pdfium.FPDFBitmap_GetBuffer(bitmap);
			int stride = Pdfium.FPDFBitmap_GetStride(bitmap);
			var rgba = new byte[area.Width * area.Height * 4];
			// PDFium's pixels are BGRA rows of stride bytes; the result is packed RGBA.
			for (int row = 0; row < area.Height; row++)
			{
				byte* source = buffer + (long)row * stride;
				int target = row * area.Width * 4;
				for (int column = 0; column < area.Width; column++, source += 4, target += 4)
				{
					rgba[target] = source[2];
					rgba[target + 1] = source[1];
					rgba[target + 2] = source[0];
					rgba[target + 3] = source[3];
				}
			}

			return new PdfBitmap(area.Width, area.Height, rgba);
		}
		finally
		{
			Pdfium.FPDFBitmap_Destroy(bitmap);
		}
	}
}
