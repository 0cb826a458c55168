using System.Buffers.Binary;

namespace Taldenix.Agent.Host.Core.Session;

// The preview and conversion loops over a native raster: the decode, resize
// and encode primitives come from the concrete host implementation, so the
// loop itself has no native types.
public abstract class NativeAttachmentPreviewEncoder : IAttachmentPreviewEncoder
{
    // At most two encode runs execute at once so a burst of attaches cannot
    // saturate every pool thread.
    public const int MaxConcurrentEncodes = 2;

    // Shared user-facing failure reasons.
    public const string DecodeFailure = "The image could not be decoded.";
    /// <summary>
    /// Both failure reasons are returned to the user as they stand, so they are written as plain
    /// sentences.
    /// </summary>
    public const string EncodeFailure = "The image could not be encoded.";

    // The longest-edge ladder for previews.
    public static IReadOnlyList<int> PreviewEdges { get; } = [1600, 800, 400];
    /// <summary>
    /// Returned only when every distinct edge in PreviewEdges still gives a PNG over 4 MiB.
    /// </summary>
    public const string PreviewTooLarge = "The preview is larger than the stored preview limit at every size.";
    // Conversion ladder: the long edge shrinks by ConversionScaleStep while it
    // stays at or above MinConversionEdge, and each edge tries JPEG at these
    // qualities in order.
    public const string ConversionTooLarge = "The image is over 8 MB as a JPEG even scaled down to a long edge of 1000 pixels.";
    /// <summary>
    /// Edges stop here, so the conversion never produces a long edge below 1000 pixels.
    /// </summary>
    public const int MinConversionEdge = 1000;
    public const double ConversionScaleStep = 0.75;
    public static IReadOnlyList<double> ConversionJpegQualities { get; } = [0.92, 0.85, 0.75];
    /// <summary>
    /// Sized by MaxConcurrentEncodes, so at most two RunAsync bodies hold a slot at once.
    /// </summary>
    private readonly SemaphoreSlim slots = new(MaxConcurrentEncodes, MaxConcurrentEncodes);

    protected NativeAttachmentPreviewEncoder() { }

    protected abstract DecodedRaster? Decode(ReadOnlyMemory<byte> source);

    public Task<AttachmentPreviewEncoding> EncodeAsync(ReadOnlyMemory<byte> source,
        string mediaType, CancellationToken cancellationToken)
        => RunAsync(() => Encode(source, cancellationToken), cancellationToken);

    public Task<AttachmentImageConversion> ConvertAsync(ReadOnlyMemory<byte> source,
        string mediaType, CancellationToken cancellationToken)
        => RunAsync(() => Convert(source, mediaType, cancellationToken), cancellationToken);

    // The edges for one source: the long edge capped at 8000, then scaled by
    // ConversionScaleStep while it stays at or above MinConversionEdge.
    public static IEnumerable<int> ConversionEdges(int longEdge)
    {
        // A long edge over 8000 starts at 8000, so the first attempt is already capped. For
        // example 12000 gives 8000, 6000, 4500, 3375, 2531, 1898, 1423, 1067.
        var edge = Math.Min(8000, longEdge);
        yield return edge;
        while ((edge = (int)(edge * ConversionScaleStep)) >= MinConversionEdge) yield return edge;
    }

    /// <summary>
    /// Disposing while an encode still holds a slot makes its later Release throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose() { slots.Dispose(); GC.SuppressFinalize(this); }

    private async Task<T> RunAsync<T>(Func<T> work, CancellationToken cancellationToken)
    {
        // An already-cancelled token fails before a slot is taken, so it never waits in the queue.
        cancellationToken.ThrowIfCancellationRequested();
        await slots.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Decoding and encoding are synchronous and CPU-bound, so they run off the caller's
        // thread. The finally block frees the slot even when the work throws.
        try { return await Task.Run(work, cancellationToken).ConfigureAwait(false); }
        finally { slots.Release(); }
    }

    // The header's dimensions gate the loop; every distinct min(edge, longest)
    // from PreviewEdges is tried in order until the PNG fits within 4 MiB.
    private AttachmentPreviewEncoding Encode(ReadOnlyMemory<byte> source, CancellationToken cancellationToken)
    {
        // The header is read before the full decode, so an unrecognised or zero-sized image is
        // refused without decoding.
        if (!RasterImageHeader.TryReadSize(source.Span, out var width, out var height))
            return AttachmentPreviewEncoding.Unavailable(DecodeFailure);
        var longEdge = Math.Max(width, height);
        // Disposal is tied to this scope, so the native raster is released on every return path,
        // including after a cancellation throw.
        using var decoded = Decode(source);
        if (decoded is null) return AttachmentPreviewEncoding.Unavailable(DecodeFailure);
        // Distinct stops a small image from being tried more than once. A 500 px source tries 500
        // and then 400; a 300 px source tries only 300.
        foreach (var attempt in PreviewEdges.Select(edge => Math.Min(edge, longEdge)).Distinct())
        {
            // Checked before each scale, since every attempt is a full resize and encode.
            cancellationToken.ThrowIfCancellationRequested();
            using var scaled = decoded.Scale(attempt);
            if (scaled is null) return AttachmentPreviewEncoding.Unavailable(DecodeFailure);
            var png = scaled.EncodePng();
            if (png is null) return AttachmentPreviewEncoding.Unavailable(EncodeFailure);
            // The 4 MiB limit on the stored preview.
            if (png.Length <= 4 * 1024 * 1024)
                return AttachmentPreviewEncoding.Encoded(png, scaled.Width, scaled.Height);
        }
        return AttachmentPreviewEncoding.Unavailable(PreviewTooLarge);
    }

    // 8 MB is the upstream model's per-image byte limit. Non-JPEG sources try
    // PNG once at the first edge; every edge then tries the JPEG qualities.
    private AttachmentImageConversion Convert(ReadOnlyMemory<byte> source, string mediaType, CancellationToken cancellationToken)
    {
        if (!RasterImageHeader.TryReadSize(source.Span, out var width, out var height))
            return AttachmentImageConversion.Failed(DecodeFailure);
        // Ladder edges come from the header dimensions, not from the decoded raster.
        var longEdge = Math.Max(width, height);
        using var decoded = Decode(source);
        if (decoded is null) return AttachmentImageConversion.Failed(DecodeFailure);
        // Any media type other than image/jpeg, matched case-insensitively, tries lossless PNG
        // first.
        var png = !string.Equals(mediaType, "image/jpeg", StringComparison.OrdinalIgnoreCase);
        foreach (var edge in ConversionEdges(longEdge))
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var scaled = decoded.Scale(edge);
            if (scaled is null) return AttachmentImageConversion.Failed(DecodeFailure);
            if (png)
            {
                // Cleared before encoding, so PNG is tried only at the first, largest edge and
                // every later edge goes straight to JPEG.
                png = false;
                var encoded = scaled.EncodePng();
                if (encoded is null) return AttachmentImageConversion.Failed(EncodeFailure);
                // 8 MB here means 8 * 1024 * 1024 bytes, which is 8,388,608.
                if (encoded.Length <= 8 * 1024 * 1024)
                    return AttachmentImageConversion.Converted(encoded, "image/png", scaled.Width, scaled.Height);
            }
            // Qualities run from highest to lowest, so the first JPEG that fits keeps the best
            // quality possible at this edge.
            foreach (var quality in ConversionJpegQualities)
            {
                // Each JPEG encode is cancellable on its own, because one edge can take three
                // encodes.
                cancellationToken.ThrowIfCancellationRequested();
                var encoded = scaled.EncodeJpeg(quality);
                if (encoded is null) return AttachmentImageConversion.Failed(EncodeFailure);
                if (encoded.Length <= 8 * 1024 * 1024)
                    return AttachmentImageConversion.Converted(encoded, "image/jpeg", scaled.Width, scaled.Height);
            }
        }
        // Reached only after every edge down to MinConversionEdge and every quality has been over
        // the limit.
        return AttachmentImageConversion.Failed(ConversionTooLarge);
    }
}

// One decoded raster: the two host functions the shared loop needs.
public abstract class DecodedRaster : IDisposable
{
    /// <summary>
    /// Returns null on failure, and the callers report that as a decode failure.
    /// </summary>
    public abstract ScaledRaster? Scale(int longEdge);
    public abstract void Dispose();
}

public abstract class ScaledRaster : IDisposable
{
    public abstract int Width { get; }
    public abstract int Height { get; }
    /// <summary>
    /// Both encoders return null on failure rather than throw.
    /// </summary>
    public abstract byte[]? EncodePng();
    public abstract byte[]? EncodeJpeg(double quality);
    public abstract void Dispose();
}

// Reads image dimensions from a file header without decoding; only positive
// dimensions count as a size.
public static class RasterImageHeader
{
    // Detects the format by its signature and reads that format's header.
    public static bool TryReadSize(ReadOnlySpan<byte> data, out int width, out int height)
    {
        // The outputs are set up front so every early return leaves zero, not a partial size.
        width = height = 0;
        var ok = data is
        [
            // PNG.
            0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, ..
        ]
            ? Png(data, out width, out height)
            : data is [0xFF, 0xD8, ..] ? Jpeg(data, out width, out height)
            : data.StartsWith("GIF87a"u8) || data.StartsWith("GIF89a"u8)
                ? Gif(data, out width, out height)
            : data.Length >= 16 && data is [(byte)'R', (byte)'I', (byte)'F', (byte)'F',
                       _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P', ..]
                ? WebP(data, out width, out height)
            : data.StartsWith("II*\0"u8) ? Tiff(data, littleEndian: true, out width, out height)
            : data.StartsWith("MM\0*"u8) ? Tiff(data, littleEndian: false, out width, out height)
            : data is [(byte)'B', (byte)'M', ..] ? Bmp(data, out width, out height)
            : data is [_, _, _, _, (byte)'f', (byte)'t', (byte)'y', (byte)'p', ..]
                ? IsoImage(data, out width, out height)
            : false;
        // Any parser's output is accepted only when both dimensions are positive. Otherwise both
        // are reset to zero.
        if (ok && width > 0 && height > 0) return true;
        width = height = 0;
        return false;
    }

    // IHDR follows the signature at a fixed offset; dimensions above
    // int.MaxValue disqualify.
    private static bool Png(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;
        // 24 bytes covers the 8-byte signature, the chunk length and type, and both 4-byte
        // dimensions.
        if (data.Length < 24 || !data.Slice(12, 4).SequenceEqual("IHDR"u8)) return false;
        var w = BinaryPrimitives.ReadUInt32BigEndian(data[16..]);
        var h = BinaryPrimitives.ReadUInt32BigEndian(data[20..]);
        if (w > int.MaxValue || h > int.MaxValue) return false;
        width = (int)w; height = (int)h;
        return true;
    }

    // Segment walk to the first SOFn frame header. A segment length below 2
    // disqualifies.
    private static bool Jpeg(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;
        var offset = 2;
        while (offset + 4 <= data.Length)
        {
            if (data[offset] != 0xFF) return false;
            var marker = data[offset + 1];
            // A 0xFF byte is a fill byte before a marker, so the walk moves forward one byte.
            if (marker == 0xFF) { offset += 1; continue; }
            // These markers are standalone with no length field: RST0 to RST7, SOI and TEM.
            if (marker is >= 0xD0 and <= 0xD8 or 0x01) { offset += 2; continue; }
            // If EOI or start-of-scan comes first, no frame header was found ahead of the entropy
            // data.
            if (marker is 0xD9 or 0xDA) return false;
            var length = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 2)..]);
            if (length < 2) return false; // a segment length must cover its own two bytes
            // SOF markers, leaving out DHT (C4), JPG (C8) and DAC (CC), which share this range.
            if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
            {
                // The frame header needs its precision byte at offset+4 and two 16-bit dimensions
                // after it.
                if (offset + 9 > data.Length) return false;
                height = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 5)..]);
                width = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 7)..]);
                return true;
            }
            offset += 2 + length;
        }
        return false; // an unterminated walk (truncated input) is unreadable, never a hint
    }

    // GIF: logical-screen width/height, little-endian UInt16.
    private static bool Gif(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;
        if (data.Length < 10) return false;
        width = BinaryPrimitives.ReadUInt16LittleEndian(data[6..]);
        height = BinaryPrimitives.ReadUInt16LittleEndian(data[8..]);
        return true;
    }

    // WebP: the chunk right after the RIFF header -- VP8X 24-bit (dims minus
    // one), VP8L 14-bit packed after its signature byte, VP8 lossy 14-bit
    // after its frame start code.
    private static bool WebP(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;
        var chunk = data.Slice(12, 4);
        if (chunk.SequenceEqual("VP8X"u8))
        {
            if (data.Length < 30) return false;
            // VP8X stores 24-bit little-endian values that are one less than the real size, so
            // they range from 1 to 16777216.
            width = 1 + (data[24] | (data[25] << 8) | (data[26] << 16));
            height = 1 + (data[27] | (data[28] << 8) | (data[29] << 16));
            return true;
        }
        if (chunk.SequenceEqual("VP8L"u8))
        {
            // 0x2F is the VP8L signature byte.
            if (data.Length < 25 || data[20] != 0x2F) return false;
            var bits = BinaryPrimitives.ReadUInt32LittleEndian(data[21..]);
            width = 1 + (int)(bits & 0x3FFF);
            // The width is bits 0 to 13 and the height bits 14 to 27, each stored minus one. An
            // unsigned shift keeps bit 31 out.
            height = 1 + (int)((bits >>> 14) & 0x3FFF);
            return true;
        }
        if (chunk.SequenceEqual("VP8 "u8))
        {
            // 9D 01 2A is the VP8 frame start code. The two 14-bit dimensions follow it, with
            // their top two scale bits masked off.
            if (data.Length < 30 || data[23] != 0x9D || data[24] != 0x01 || data[25] != 0x2A) return false;
            width = BinaryPrimitives.ReadUInt16LittleEndian(data[26..]) & 0x3FFF;
            height = BinaryPrimitives.ReadUInt16LittleEndian(data[28..]) & 0x3FFF;
            return true;
        }
        return false;
    }

    // TIFF: IFD0's ImageWidth/ImageHeight entries. A declared IFD that runs
    // past the buffer is syntactically inconsistent, so it is unreadable
    // rather than a hint.
    private static bool Tiff(ReadOnlySpan<byte> data, bool littleEndian, out int width, out int height)
    {
        width = height = 0;
        if (data.Length < 8) return false;
        var first = U32(data[4..], littleEndian);
        // The IFD offset must point past the 8-byte header and leave room for its 2-byte entry
        // count.
        if (first < 8 || first > data.Length - 2) return false;
        var entries = (int)first;
        var count = U16(data[entries..], littleEndian);
        entries += 2;
        // The arithmetic is done in long, so a large count cannot overflow before it is compared
        // to the length.
        if (entries + count * 12L > data.Length) return false;
        for (var i = 0; i < count; i++, entries += 12)
        {
            var tag = U16(data[entries..], littleEndian);
            if (tag is not (256 or 257)) continue;
            var type = U16(data[(entries + 2)..], littleEndian);
            var value = type switch
            {
                3 => U16(data[(entries + 8)..], littleEndian),  // SHORT, left-justified
                4 => U32(data[(entries + 8)..], littleEndian),  // LONG
                _ => 0U,
            };
            // A dimension above int.MaxValue disqualifies the header.
            if (value > int.MaxValue) return false;
            // If a tag appears more than once, the last entry wins.
            if (tag == 256) width = (int)value; else height = (int)value;
        }
        return width > 0 && height > 0;
    }

    // BMP: BITMAPINFOHEADER or later (signed 32-bit, a negative height marks a top-down row order) and the OS/2 12-byte core header (unsigned 16-bit). A non-positive width or the signed min height disqualifies.
    private static bool Bmp(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;
        if (data.Length < 26) return false;
        var infoSize = BinaryPrimitives.ReadUInt32LittleEndian(data[14..]);
        // The OS/2 core header holds unsigned 16-bit dimensions.
        if (infoSize == 12)
        {
            width = BinaryPrimitives.ReadUInt16LittleEndian(data[18..]);
            height = BinaryPrimitives.ReadUInt16LittleEndian(data[20..]);
            return true;
        }
        if (infoSize < 40) return false;
        var w = BinaryPrimitives.ReadInt32LittleEndian(data[18..]);
        var h = BinaryPrimitives.ReadInt32LittleEndian(data[22..]);
        // int.MinValue is excluded because Math.Abs of it would throw.
        if (w <= 0 || h == int.MinValue) return false;
        width = w;
        height = Math.Abs(h);
        return true;
    }

    // AVIF / HEIF are ISO base-media containers. The dimensions live in ispe
    // item properties under meta/iprp/ipco; the largest ispe wins, and a zero
    // or out-of-range ispe disqualifies the header.
    private static bool IsoImage(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;
        // meta is a FullBox, so its 4-byte version and flags come before the child boxes.
        if (!TryFindBox(data, "meta"u8, out var meta) || data[meta].Length < 4) return false;
        var metaBody = data[meta][4..];
        if (!TryFindBox(metaBody, "iprp"u8, out var iprp)) return false;
        if (!TryFindBox(metaBody[iprp], "ipco"u8, out var ipco)) return false;
        var ipcoBody = metaBody[iprp][ipco];
        var best = 0L;
        var at = 0;
        while (TryNextBox(ipcoBody, ref at, out var bodyType, out var bodyRange))
        {
            var body = ipcoBody[bodyRange];
            // ispe also starts with 4 bytes of version and flags, followed by the width and
            // height.
            if (!ipcoBody[bodyType].SequenceEqual("ispe"u8) || body.Length < 12) continue;
            var w = BinaryPrimitives.ReadUInt32BigEndian(body[4..]);
            var h = BinaryPrimitives.ReadUInt32BigEndian(body[8..]);
            if (w == 0 || h == 0 || w > int.MaxValue || h > int.MaxValue) return false;
            // The area is compared, so the largest image item sets the size. A tie keeps the
            // earlier item.
            if (unchecked((long)w * h) <= best) continue;
            best = (long)w * h; width = (int)w; height = (int)h;
        }
        return best > 0;
    }

    // First box of the given type among sibling boxes.
    private static bool TryFindBox(ReadOnlySpan<byte> boxes, ReadOnlySpan<byte> type, out Range body)
    {
        var at = 0;
        while (TryNextBox(boxes, ref at, out var bodyType, out body))
            if (boxes[bodyType].SequenceEqual(type)) return true;
        body = default;
        return false;
    }

    // Walks one box per call from `offset`; a truncated header or a size
    // outside the remaining bytes ends the walk. A size of 0 extends to the
    // end of input, a size of 1 reads a 64-bit size.
    private static bool TryNextBox(ReadOnlySpan<byte> boxes, ref int offset, out Range type, out Range body)
    {
        type = body = default;
        var rest = boxes[offset..];
        if (rest.Length < 8) return false;
        var size = (ulong)BinaryPrimitives.ReadUInt32BigEndian(rest);
        var headerLength = 8;
        if (size == 1)
        {
            if (rest.Length < 16) return false;
            size = BinaryPrimitives.ReadUInt64BigEndian(rest[8..]);
            headerLength = 16;
        }
        else if (size == 0) size = (ulong)rest.Length; // box extends to end of input
        // A size smaller than its own header or longer than what remains ends the walk. This also
        // keeps the int casts below in range.
        if (size < (ulong)headerLength || size > (ulong)rest.Length) return false;
        type = new Range(offset + 4, offset + 8);
        body = new Range(offset + headerLength, offset + (int)size);
        // The size has been checked to fit, so the offset always moves forward and the walk ends.
        offset += (int)size;
        return true;
    }

    private static ushort U16(ReadOnlySpan<byte> data, bool littleEndian)
        => littleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(data) : BinaryPrimitives.ReadUInt16BigEndian(data);

    private static uint U32(ReadOnlySpan<byte> data, bool littleEndian)
        => littleEndian ? BinaryPrimitives.ReadUInt32LittleEndian(data) : BinaryPrimitives.ReadUInt32BigEndian(data);
}
