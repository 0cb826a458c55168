/*
 * Validates a theme's optional brand: a label of 1–128 characters and an icon that must be base64
 * PNG. Each Validate returns a new record instead of changing its receiver, and any failure throws
 * InvalidDataException. Icon checks run from cheap to costly: media type and encoded length, then
 * base64 decoding, then a walk over the PNG chunks checking checksums, header fields and the end
 * marker, and finally the bytes are re-encoded.
 */
namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>Optional visible composition brand published by a theme package.</summary>
public sealed record ThemeBrand(string? Label = null, ThemeIcon? Icon = null)
{
    internal ThemeBrand Validate()
    {
        if (Label != null && (string.IsNullOrWhiteSpace(Label) || Label.Length > 128))
            throw new System.IO.InvalidDataException("A theme brand label must contain 1–128 characters.");
        return this with { Icon = Icon?.Validate() };
    }
}

/// <summary>Small static icon. SVG is deliberately unsupported.</summary>
public sealed record ThemeIcon(string MediaType, string Data)
{
    /// <summary>Maximum validated raster icon size, including encoded data.</summary>
    public const int MaximumBytes = 512 * 1024;
    public string DataUrl => "data:" + MediaType + ";base64," + Data;

    internal ThemeIcon Validate()
    {
        // The cap is the base64 length of MaximumBytes: (524288 + 2) / 3 * 4 = 699052 characters,
        // so oversized data is refused before decoding.
        if (MediaType != "image/png" || Data is null || Data.Length > ((MaximumBytes + 2) / 3) * 4)
            throw new System.IO.InvalidDataException("Theme icons require PNG data of at most 512 KiB.");
        byte[] bytes;
        try { bytes = System.Convert.FromBase64String(Data); }
        catch (FormatException exception) { throw new System.IO.InvalidDataException("Theme icon data must be base64 PNG.", exception); }
        ValidatePng(bytes);
        // Re-encoding the decoded bytes stores a canonical base64 form.
        return this with { Data = System.Convert.ToBase64String(bytes) };
    }

    private static void ValidatePng(System.ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > MaximumBytes
            || !bytes.StartsWith((System.ReadOnlySpan<byte>)new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            throw new System.IO.InvalidDataException("Invalid PNG icon signature or size.");
        var sawHeader = false;
        var sawImage = false;
        // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC,
        // hence the 12-byte minimum.
        var offset = 8;
        while (bytes.Length - offset >= 12)
        {
            var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes[offset..]);
            // Compared as unsigned so a huge declared length cannot wrap, which keeps the checked
            // cast and the slices below in range.
            if (length > (ulong)(bytes.Length - offset - 12)) throw new System.IO.InvalidDataException("Truncated PNG icon chunk.");
            var chunk = bytes.Slice(offset + 4, checked((int)length) + 4);
            // Bitwise CRC-32 with the reflected polynomial, taken over type and data.
            var type = chunk[..4]; uint crc = 0xffffffff;
            foreach (var value in chunk)
            {
                crc ^= value;
                for (var bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0u : 0xedb88320u);
            }
            // The stored CRC follows the data, at offset + 8 + length.
            if (~crc != System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes[(offset + 8 + (int)length)..]))
                throw new System.IO.InvalidDataException("Invalid PNG icon checksum.");
            if (!sawHeader && !type.SequenceEqual("IHDR"u8)) throw new System.IO.InvalidDataException("A PNG icon requires a first IHDR chunk.");
            if (type.SequenceEqual("IHDR"u8))
            {
                if (sawHeader || length != 13) throw new System.IO.InvalidDataException("Invalid PNG icon header.");
                // The slice begins with the type, so data starts at index 4: width, height, bit
                // depth, colour type, then compression, filter and interlace at 14–16.
                var width = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(chunk[4..]);
                var height = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(chunk[8..]);
                if (width is < 1 or > 1024 || height is < 1 or > 1024)
                    throw new System.IO.InvalidDataException("Theme icon dimensions must be 1–1024 pixels.");
                var bitDepth = chunk[12]; var colour = chunk[13];
                // Valid bit depths for each PNG colour type: greyscale, truecolour, indexed, and
                // the alpha variants 4 and 6.
                var validDepth = colour switch { 0 => bitDepth is 1 or 2 or 4 or 8 or 16, 2 or 4 or 6 => bitDepth is 8 or 16, 3 => bitDepth is 1 or 2 or 4 or 8, _ => false };
                if (!validDepth || chunk[14] != 0 || chunk[15] != 0 || chunk[16] > 1)
                    throw new System.IO.InvalidDataException("Invalid PNG icon encoding.");
                sawHeader = true;
            }
            else if (type.SequenceEqual("IDAT"u8)) sawImage = true;
            else if (type.SequenceEqual("IEND"u8))
            {
                // IEND must be empty, come after at least one IDAT and end exactly at the buffer's
                // end, so trailing bytes are refused.
                if (length != 0 || !sawImage || offset + 12 != bytes.Length)
                    throw new System.IO.InvalidDataException("Invalid PNG icon end.");
                return;
            }
            else if ((type[0] & 0x20) == 0 && !type.SequenceEqual("PLTE"u8))
                throw new System.IO.InvalidDataException("Unsupported PNG icon critical chunk.");
            offset += checked((int)length) + 12;
        }
        // Reached when the bytes run out before an IEND chunk.
        throw new System.IO.InvalidDataException("A PNG icon requires image and end chunks.");
    }
}
