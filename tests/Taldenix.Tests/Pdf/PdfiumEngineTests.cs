/*
 * Tests the PDFium-backed engine against PDFs built byte by byte in memory. SmallPdf and
 * EncryptedPdf each write their objects, record every object's byte offset, then append a
 * cross-reference table and a trailer that point at those offsets, so the engine gets a valid file
 * with no fixture on disk. The first test opens, measures, renders and reads text. The second uses
 * Rc4 to produce the revision 2 encryption values and checks each password status that OpenAsync
 * returns. The last test passes bytes that are not a PDF.
 */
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
        // The content stream fills a 40 by 40 rectangle at 20,20 with the fill colour 1 0 0, then
        // draws Hello at 100,50 in font F1 at 12 points.
        const string content = "1 0 0 rg 20 20 40 40 re f BT /F1 12 Tf 100 50 Td (Hello) Tj ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        // Offsets come from pdf.Length, which counts chars. They equal byte offsets only because
        // every char written is ASCII, matching the ASCII encoding applied at the end.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int index = 0; index < objects.Length; index++)
        {
            offsets.Add(pdf.Length);
            // Objects are numbered from 1 in array order, so the references 2 0 R to 5 0 R inside
            // the bodies depend on this order.
            pdf.Append($"{index + 1} 0 obj\n{objects[index]}\nendobj\n");
        }

        int xref = pdf.Length;
        // The table covers the free head entry for object 0 plus the five objects, so it has 6
        // entries. Each entry has the fixed form of a 10-digit offset, a generation and a flag.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (int offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        // startxref carries the byte offset of the xref keyword, which was taken before the table
        // was appended.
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
        // Four bytes per pixel: 400 × 200 × 4 = 320,000.
        Assert.Equal(400 * 200 * 4, tile.Rgba.Length);
        // Pixels are row-major with the top row first, so pixel (80,120) starts at byte (120 × 400
        // + 80) × 4 = 192,320.
        byte[] Pixel(int x, int y) => tile.Rgba.AsSpan((y * 400 + x) * 4, 4).ToArray();
        // Bytes run R, G, B, A, so opaque red is 255,0,0,255 and the unpainted corner is opaque
        // white.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(80, 120));
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(10, 10));

        // An offset area starts at its own top-left pixel: (40,80) of the page is inside the square.
        PdfBitmap offset = await document.RenderAsync(0, 2, new PdfPixelArea(40, 80, 10, 10), CancellationToken.None);
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, offset.Rgba.AsSpan(0, 4).ToArray());

        IReadOnlyList<PdfTextLine> text = await document.TextAsync(0, CancellationToken.None);
        Assert.Equal("Hello", Assert.Single(text).Text);
        // At scale 1 the page is only 200 by 100 pixels, and an area 1025 pixels wide is expected
        // to be rejected with ArgumentOutOfRangeException rather than rendered.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(
            () => document.RenderAsync(0, 1, new PdfPixelArea(0, 0, 1025, 10), CancellationToken.None));
    }

    [Fact]
    public async Task APasswordProtectedPdfAsksForItsPasswordAndRefusesAWrongOne()
    {
        byte[] pdf = EncryptedPdf("secret");
        PdfiumEngine engine = new();
        // With no password the status is PasswordRequired and with a wrong one it is
        // IncorrectPassword. Neither case throws.
        Assert.Equal(PdfOpenStatus.PasswordRequired, (await engine.OpenAsync(pdf, null, CancellationToken.None)).Status);
        Assert.Equal(PdfOpenStatus.IncorrectPassword, (await engine.OpenAsync(pdf, "wrong", CancellationToken.None)).Status);
        PdfOpenResult opened = await engine.OpenAsync(pdf, "secret", CancellationToken.None);
        Assert.Equal(PdfOpenStatus.Opened, opened.Status);
        await using IPdfDocument document = opened.Document!;
        Assert.Single(document.Pages);
    }

    /// <summary>A one-page PDF under the standard security handler, revision 2 (40-bit RC4), with one user password.</summary>
    private static byte[] EncryptedPdf(string password)
    {
        // Pad appends these 32 bytes to the password and keeps the first 32, so a short password
        // is filled out and a long one is cut.
        byte[] padding = Convert.FromHexString("28BF4E5E4E758A4164004E56FFFA01082E2E00B6D0683E802F0CA9FE6453697A");
        byte[] Pad(string text) => [.. Encoding.ASCII.GetBytes(text).Concat(padding).Take(32)];
        byte[] id = Convert.FromHexString("00112233445566778899AABBCCDDEEFF");
        const int permissions = -4;
        // The O entry is the padded user password encrypted with a 5-byte key taken from the MD5
        // of the padded owner password.
        byte[] owner = Rc4(System.Security.Cryptography.MD5.HashData(Pad("owner"))[..5], Pad(password));
        // The file key is the first 5 bytes of MD5 over the padded password, O, the permissions as
        // 4 bytes in machine order, and the ID. The same ID is written into the trailer, which the
        // opener needs to derive this key again.
        byte[] key = System.Security.Cryptography.MD5.HashData([.. Pad(password), .. owner, .. BitConverter.GetBytes(permissions), .. id])[..5];
        // U is the padding encrypted with the file key; matching it is how the opener recognises
        // the right user password.
        byte[] user = Rc4(key, padding);
        // The stream's own key is the file key followed by object number 4 as three bytes and
        // generation 0 as two, hashed and cut to 5 + 5 = 10 bytes.
        byte[] content = Rc4(System.Security.Cryptography.MD5.HashData([.. key, 4, 0, 0, 0, 0])[..10], Encoding.ASCII.GetBytes("0 0 1 rg 10 10 20 20 re f"));

        // A MemoryStream is used because the encrypted stream is binary and the offsets must count
        // bytes.
        var pdf = new MemoryStream();
        // Latin-1 maps each char to one byte, which keeps Position in step with the text written.
        void Write(string text) => pdf.Write(Encoding.Latin1.GetBytes(text));
        var offsets = new List<long>();
        void Object(string body)
        {
            // The offset is added before the object number is read, so offsets.Count is this
            // object's 1-based number.
            offsets.Add(pdf.Position);
            Write($"{offsets.Count} 0 obj\n{body}\nendobj\n");
        }

        Write("%PDF-1.4\n");
        Object("<< /Type /Catalog /Pages 2 0 R >>");
        Object("<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
        Object("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 100 100] /Contents 4 0 R >>");
        // Object 4 is written by hand so its binary content goes in raw. It still records its
        // offset, which makes the next Object call number 5, the target of /Encrypt 5 0 R.
        offsets.Add(pdf.Position);
        // RC4 output has the same length as its input, so content.Length is also the plain text's
        // length.
        Write($"4 0 obj\n<< /Length {content.Length} >>\nstream\n");
        pdf.Write(content);
        Write("\nendstream\nendobj\n");
        Object($"<< /Filter /Standard /V 1 /R 2 /O <{Convert.ToHexString(owner)}> /U <{Convert.ToHexString(user)}> /P {permissions} >>");
        long xref = pdf.Position;
        Write($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (long offset in offsets)
            Write($"{offset:D10} 00000 n \n");
        Write($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R /Encrypt 5 0 R /ID [<{Convert.ToHexString(id)}> <{Convert.ToHexString(id)}>] >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
    }

    private static byte[] Rc4(byte[] key, byte[] data)
    {
        // Key scheduling starts from the identity permutation and swaps entries under the key,
        // repeated cyclically. The key must not be empty, since i % key.Length divides by its
        // length.
        byte[] state = [.. Enumerable.Range(0, 256).Select(value => (byte)value)];
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + state[i] + key[i % key.Length]) & 255;
            (state[i], state[j]) = (state[j], state[i]);
        }

        byte[] output = new byte[data.Length];
        for (int index = 0, i = 0, j = 0; index < data.Length; index++)
        {
            // Each step advances i, mixes j, swaps, and XORs the next keystream byte into the
            // data. Encrypting and decrypting are therefore the same call.
            i = (i + 1) & 255;
            j = (j + state[i]) & 255;
            (state[i], state[j]) = (state[j], state[i]);
            output[index] = (byte)(data[index] ^ state[(state[i] + state[j]) & 255]);
        }

        return output;
    }

    [Fact]
    public async Task BytesThatAreNoPdfFailToOpen()
    {
        // Bytes that are not a PDF surface as an IOException from OpenAsync, not as a status.
        await Assert.ThrowsAsync<IOException>(
            () => new PdfiumEngine().OpenAsync(Encoding.ASCII.GetBytes("not a pdf"), null, CancellationToken.None));
    }
}
