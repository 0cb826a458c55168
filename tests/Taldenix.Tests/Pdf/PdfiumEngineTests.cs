using System.Text;
using Taldenix.Common.Pdf;
using Taldenix.Common.Pdf.Pdfium;
using Xunit;

namespace Taldenix.Tests.Pdf;

public sealed class PdfiumEngineTests
{
    /// <summary>A one-page, 200 by 100 point PDF with a red square at (20,20)-(60,60) and the word "Hello".</summary>
    private static byte[] SmallPdf()
    {
        const string content = "1 0 0 rg 20 20 40 40 re f BT /F1 12 Tf 100 50 Td (Hello) Tj ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int index = 0; index < objects.Length; index++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{index + 1} 0 obj\n{objects[index]}\nendobj\n");
        }

        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (int offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    [Fact]
    public async Task OpensAPdfAndRendersReadsItsPage()
    {
        PdfiumEngine engine = new();
        PdfOpenResult opened = await engine.OpenAsync(SmallPdf(), null, CancellationToken.None);
        Assert.Equal(PdfOpenStatus.Opened, opened.Status);
        await using IPdfDocument document = opened.Document!;
        Assert.Single(document.Pages);
        Assert.Equal(200f, document.Pages[0].Width);
        Assert.Equal(100f, document.Pages[0].Height);

        // At scale 2 the page is 400 by 200 pixels; the square spans x 40..120 and, y-down, 80..160.
        PdfBitmap tile = await document.RenderAsync(0, 2, new PdfPixelArea(0, 0, 400, 200), CancellationToken.None);
        Assert.Equal(400 * 200 * 4, tile.Rgba.Length);
        byte[] Pixel(int x, int y) => tile.Rgba.AsSpan((y * 400 + x) * 4, 4).ToArray();
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(80, 120));
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(10, 10));

        // An offset area starts at its own top-left pixel: (40,80) of the page is inside the square.
        PdfBitmap offset = await document.RenderAsync(0, 2, new PdfPixelArea(40, 80, 10, 10), CancellationToken.None);
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, offset.Rgba.AsSpan(0, 4).ToArray());

        IReadOnlyList<PdfTextLine> text = await document.TextAsync(0, CancellationToken.None);
        Assert.Equal("Hello", Assert.Single(text).Text);
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(
            () => document.RenderAsync(0, 1, new PdfPixelArea(0, 0, 1025, 10), CancellationToken.None));
    }

    [Fact]
    public async Task BytesThatAreNoPdfFailToOpen()
    {
        await Assert.ThrowsAsync<IOException>(
            () => new PdfiumEngine().OpenAsync(Encoding.ASCII.GetBytes("not a pdf"), null, CancellationToken.None));
    }
}
