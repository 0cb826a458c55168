using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Core.Session;

namespace Taldenix.Agent.Host.Platform;

/// <summary>
/// A user's picture is scaled and re-encoded through Windows Imaging Component, whose PNG and JPEG
/// encoders ship with Windows rather than with the application.
/// </summary>
/// <remarks>
/// The decoded frame stays open for as many scales as are taken from it. Each scale converts to
/// premultiplied BGRA, scales down when needed and then applies the frame's orientation transform.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class WindowsAttachmentPreviewEncoder : NativeAttachmentPreviewEncoder
{
    // Four megabytes per band keeps the conversion buffer bounded while leaving each band tall
    // enough that the encoders are not called per scan line.
    private const int BandBytes = 4 * 1024 * 1024;

    /// <summary>
    /// These are the values of the matching WIC enumeration members, which are passed through COM
    /// as raw integers.
    /// </summary>
    private const uint WicDecodeMetadataCacheOnDemand = 0;
    private const uint WicBitmapDitherTypeNone = 0;
    private const uint WicBitmapPaletteTypeCustom = 0;
    private const uint WicBitmapInterpolationModeFant = 3;
    private const uint WicBitmapTransformRotate0 = 0;
    private const uint WicBitmapEncoderNoCache = 2;

    protected override DecodedRaster? Decode(ReadOnlyMemory<byte> source)
    {
        IWICImagingFactory? factory = null;
        IStream? stream = null;
        IWICBitmapDecoder? decoder = null;
        IWICBitmapFrameDecode? frame = null;
        try
        {
            factory = Wic.CreateFactory();
            // ToArray copies the source, so the stream does not depend on the caller's buffer.
            stream = Wic.ReadStream(source.ToArray());
            decoder = factory.CreateDecoderFromStream(stream, 0, WicDecodeMetadataCacheOnDemand);
            // A container with no frames is declined. Otherwise only the first frame is ever
            // shown.
            if (decoder.GetFrameCount() == 0)
            {
                return null;
            }
            frame = decoder.GetFrame(0);
            // If the orientation lookup throws, nothing has been handed over yet, and the finally
            // block releases all four.
            var image = new FrameImage(factory, stream, decoder, frame, Wic.OrientationTransform(frame));
            // Ownership has passed to the image; the releases in the finally block concern only
            // what never got one.
            factory = null;
            stream = null;
            decoder = null;
            frame = null;
            return image;
        }
        catch (COMException)
        {
            // A damaged, truncated or unrecognised picture is declined like any other source.
            return null;
        }
        finally
        {
            // Every one of these is null once its ownership has passed on.
            Wic.Release(frame);
            Wic.Release(decoder);
            Wic.Release(stream);
            Wic.Release(factory);
        }
    }

    private sealed class FrameImage : DecodedRaster
    {
        private IWICImagingFactory? factory;
        private IStream? stream;
        private IWICBitmapDecoder? decoder;
        private IWICBitmapFrameDecode? frame;
        private readonly uint transform;

        public FrameImage(IWICImagingFactory factory, IStream stream,
            IWICBitmapDecoder decoder, IWICBitmapFrameDecode frame, uint transform)
        {
            this.factory = factory;
            this.stream = stream;
            this.decoder = decoder;
            this.frame = frame;
            this.transform = transform;
        }

        public override ScaledRaster? Scale(int longEdge)
        {
            // Every intermediate is tracked, so it is released even when a later step throws.
            var created = new List<object>();
            try
            {
                var converter = factory!.CreateFormatConverter();
                created.Add(converter);
                var source = Wic.Pbgra32;
                // Premultiplied BGRA gives four bytes a pixel with alpha last, which Opaque and
                // Fill assume.
                converter.Initialize((IWICBitmapSource)frame!, ref source, WicBitmapDitherTypeNone,
                    0, 0, WicBitmapPaletteTypeCustom);
                IWICBitmapSource current = (IWICBitmapSource)converter;
                current.GetSize(out var width, out var height);
                var edge = Math.Max(width, height);
                // A long edge at or above the image's own never upscales.
                if (longEdge < edge)
                {
                    // A dimension scales to at least one pixel: a panorama's short side must
                    // still survive the downscale.
                    var scaler = factory.CreateBitmapScaler();
                    created.Add(scaler);
                    // Scaling 4000×1000 to a long edge of 1024 gives 1024×256. Scaling 10000×3 to
                    // 100 rounds the short side to 0, and Side lifts it to 1.
                    scaler.Initialize(current, Side(width, longEdge, edge), Side(height, longEdge, edge),
                        WicBitmapInterpolationModeFant);
                    current = (IWICBitmapSource)scaler;
                }
                // The rotation runs after the scale, and a quarter turn swaps width and height, so
                // the size is read again below.
                if (transform != WicBitmapTransformRotate0)
                {
                    var flipper = factory.CreateBitmapFlipRotator();
                    created.Add(flipper);
                    flipper.Initialize(current, transform);
                    current = (IWICBitmapSource)flipper;
                }
                current.GetSize(out width, out height);
                // An image of 32768×32768 needs 4,294,967,296 bytes. The checked product then
                // throws OverflowException, which the COMException handler does not catch.
                var pixels = new byte[checked((int)width * (int)height * 4)];
                var pixelHandle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                try
                {
                    // Rows are packed at width×4 with no padding, matching the source offset Fill
                    // computes.
                    current.CopyPixels(0, width * 4, (uint)pixels.Length, pixelHandle.AddrOfPinnedObject());
                }
                finally
                {
                    pixelHandle.Free();
                }
                return new Pixels(pixels, (int)width, (int)height);
            }
            catch (COMException)
            {
                return null;
            }
            finally
            {
                foreach (var wrapper in created)
                {
                    Wic.Release(wrapper);
                }
            }
        }

        public override void Dispose()
        {
            Wic.Release(frame);
            Wic.Release(decoder);
            Wic.Release(stream);
            Wic.Release(factory);
        }

        /// <summary>
        /// A scaled side is at least one pixel.
        /// </summary>
        /// <param name="side">The side being scaled.</param>
        /// <param name="longEdge">The scaled long edge.</param>
        /// <param name="edge">The long edge being scaled.</param>
        /// <returns>The scaled side.</returns>
        private static uint Side(uint side, int longEdge, uint edge) =>
            Math.Max(1u, (uint)Math.Round((double)side * longEdge / edge));
    }

    private sealed class Pixels : ScaledRaster
    {
        private readonly byte[] premultiplied;
        private readonly int width;
        private readonly int height;
        /// <summary>
        /// Null until the first PNG encode scans the pixels; the result is then reused.
        /// </summary>
        private bool? opaque;

        public Pixels(byte[] premultiplied, int width, int height)
        {
            this.premultiplied = premultiplied;
            this.width = width;
            this.height = height;
        }

        public override int Width => width;

        public override int Height => height;

        public override byte[]? EncodePng()
        {
            var container = Wic.Png;
            // A photograph has nothing to gain from carrying four bytes a pixel with a channel
            // that is always full.
            return Encode(container, (opaque ??= Opaque(premultiplied)) is false, null);
        }

        public override byte[]? EncodeJpeg(double quality) =>
            Encode(Wic.Jpeg, false, (float)quality);

        public override void Dispose()
        {
            // The pixels belong to the collector.
        }

        private static bool Opaque(byte[] pixels)
        {
            // Offset 3 is the alpha byte of the first BGRA pixel.
            for (var offset = 3; offset < pixels.Length; offset += 4)
            {
                if (pixels[offset] != byte.MaxValue)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Encodes in bands, so no second whole-image copy in another pixel format is ever held.
        /// </summary>
        /// <param name="container">The WIC container format.</param>
        /// <param name="alpha">Whether the container carries an alpha channel.</param>
        /// <param name="quality">The JPEG quality, or <see langword="null" /> for any other container.</param>
        /// <returns>The encoded file.</returns>
        private byte[]? Encode(Guid container, bool alpha, float? quality)
        {
            IWICImagingFactory? factory = null;
            IStream? stream = null;
            IWICBitmapEncoder? encoder = null;
            IWICBitmapFrameEncode? frame = null;
            nint options = 0;
            try
            {
                factory = Wic.CreateFactory();
                stream = Wic.WriteStream();
                encoder = factory.CreateEncoder(ref container, 0);
                encoder.Initialize(stream, WicBitmapEncoderNoCache);
                encoder.CreateNewFrame(out frame, out options);
                // The quality goes into the options block before frame.Initialize reads it.
                if (quality is { } level)
                {
                    Wic.WriteQuality(options, level);
                }
                frame.Initialize(options);
                frame.SetSize((uint)width, (uint)height);
                var wanted = alpha ? Wic.Bgra32 : Wic.Bgr24;
                var chosen = wanted;
                // WIC accepts a different pixel format than asked for rather than failing.
                frame.SetPixelFormat(ref chosen);
                // Writing rows laid out for one format into another would scramble them, so the
                // picture is declined instead.
                if (chosen != wanted)
                {
                    return null;
                }
                var channels = alpha ? 4 : 3;
                // Rows are padded to a whole number of dwords.
                var stride = (width * channels + 3) & ~3;
                // At a stride of 4096, each band holds 1024 rows. A single row over four megabytes
                // still gets one row a band.
                var rows = Math.Clamp(BandBytes / stride, 1, height);
                var band = new byte[rows * stride];
                var bandHandle = GCHandle.Alloc(band, GCHandleType.Pinned);
                try
                {
                    for (var top = 0; top < height; top += rows)
                    {
                        // The last band may hold fewer rows than the others.
                        var count = Math.Min(rows, height - top);
                        Fill(band, stride, top, count, alpha);
                        frame.WritePixels((uint)count, (uint)stride, (uint)(count * stride), bandHandle.AddrOfPinnedObject());
                    }
                }
                finally
                {
                    bandHandle.Free();
                }
                // The frame is committed before the encoder; the encoder's commit finishes the
                // file.
                frame.Commit();
                encoder.Commit();
                return Wic.Contents(stream);
            }
            catch (COMException)
            {
                return null;
            }
            finally
            {
                // The frame's options block is released whether or not the frame was committed.
                if (options != 0)
                {
                    Marshal.Release(options);
                }
                Wic.Release(frame);
                Wic.Release(encoder);
                Wic.Release(stream);
                Wic.Release(factory);
            }
        }

        /// <summary>
        /// Un-premultiplies into <paramref name="band" />; without alpha the pixels are
        /// composited over white instead.
        /// </summary>
        /// <param name="band">The scratch band.</param>
        /// <param name="stride">The band row stride.</param>
        /// <param name="top">The first row of the band within the image.</param>
        /// <param name="count">The number of rows in the band.</param>
        /// <param name="alpha">Whether alpha is kept.</param>
        private void Fill(byte[] band, int stride, int top, int count, bool alpha)
        {
            for (var row = 0; row < count; row++)
            {
                var source = (top + row) * width * 4;
                var target = row * stride;
                for (var column = 0; column < width; column++, source += 4)
                {
                    int coverage = premultiplied[source + 3];
                    for (var channel = 0; channel < 3; channel++)
                    {
                        int value = premultiplied[source + channel];
                        // This un-premultiplies with rounding: a value of 64 at coverage 128 gives
                        // (16320 + 64) / 128 = 128. Coverage 0 gives 0 instead of dividing by
                        // zero. Over white, 64 at coverage 128 gives 191, and a fully transparent
                        // pixel gives 255.
                        band[target++] = (byte)(alpha
                            ? coverage == 0 ? 0 : Math.Min(255, (value * 255 + coverage / 2) / coverage)
                            : Math.Min(255, value + 255 - coverage));
                    }
                    if (alpha)
                    {
                        band[target++] = (byte)coverage;
                    }
                }
            }
        }
    }
}
