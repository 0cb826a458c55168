/*
 * Turns attachment bytes into preview images on macOS. Decode copies the bytes into CFData and
 * builds an ImageIO source, which ImageSource keeps so the base encoder can request several scales
 * from one decode. Each Scale call makes a transformed thumbnail CGImage held by Image. Image's
 * encode methods write it through an ImageIO destination into mutable CFData and copy the result
 * out as a managed byte array. Each native object created here is paired with a release in a
 * finally block or a Dispose, and MacOsCoreFoundation supplies the shared CoreFoundation imports
 * and export lookups.
 */
namespace Taldenix.Agent.Host.Infrastructure;

using Taldenix.Agent.Host.Core.Session;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Decodes inspected attachment images with ImageIO, retains one source across
/// scales, and encodes PNG or configured-quality JPEG resources with Core Graphics.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class MacOsAttachmentPreviewEncoder : NativeAttachmentPreviewEncoder
{
    private const string ImageIO = "/System/Library/Frameworks/ImageIO.framework/ImageIO";
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    /// <summary>
    /// Static initializers run in declaration order, so this load happens before the
    /// ImageIOConstant lookups below that read exports from it.
    /// </summary>
    private static readonly nint ImageIOLibrary = NativeLibrary.Load(ImageIO);
    private static readonly nint FromImageAlwaysKey = ImageIOConstant("kCGImageSourceCreateThumbnailFromImageAlways");
    private static readonly nint WithTransformKey = ImageIOConstant("kCGImageSourceCreateThumbnailWithTransform");
    private static readonly nint MaxPixelSizeKey = ImageIOConstant("kCGImageSourceThumbnailMaxPixelSize");
    private static readonly nint LossyQualityKey = ImageIOConstant("kCGImageDestinationLossyCompressionQuality");
    /// <summary>
    /// These uniform type identifiers are passed to DestinationCreate to choose the output format,
    /// and each Image shares them.
    /// </summary>
    private static readonly nint PngType = TypeString("public.png");
    private static readonly nint JpegType = TypeString("public.jpeg");

    /// <summary>Wraps a ref-counted ImageIO source retained by the base decoder.</summary>
    private sealed class ImageSource(nint handle) : DecodedRaster
    {
        public override ScaledRaster? Scale(int longEdge)
        {
            // Each call builds a fresh thumbnail from the retained source, so one ImageSource can
            // serve several long edges; a zero handle means ImageIO produced no thumbnail and maps
            // to null.
            var image = Thumbnail(handle, longEdge);
            return image == 0 ? null : new Image(image);
        }

        /// <summary>
        /// Releases the source reference taken by CreateSource; each Image owns a separate CGImage
        /// reference and is disposed on its own.
        /// </summary>
        public override void Dispose() => MacOsCoreFoundation.Release(handle);
    }

    /// <summary>Wraps a ref-counted CGImage and supplies initialized output buffers.</summary>
    private sealed class Image(nint handle) : ScaledRaster
    {
        /// <summary>
        /// Reads the size of the thumbnail, whose longer side is capped by the long edge passed to
        /// Scale.
        /// </summary>
        public override int Width => (int)ImageWidth(handle);

        public override int Height => (int)ImageHeight(handle);

        public override byte[]? EncodePng() => Write(handle, PngType, null);

        /// <summary>
        /// The quality is forwarded unchanged as the lossy compression quality, which ImageIO reads
        /// on a 0.0 to 1.0 scale.
        /// </summary>
        public override byte[]? EncodeJpeg(double quality) => Write(handle, JpegType, quality);

        public override void Dispose() => MacOsCoreFoundation.Release(handle);
    }

    /// <summary>
    /// Returns a retained source or zero; the source keeps its own reference to the data, which
    /// lets CreateSource release the CFData right away.
    /// </summary>
    [DllImport(ImageIO, EntryPoint = "CGImageSourceCreateWithData")]
    private static extern nint SourceCreate(nint data, nint options);

    [DllImport(ImageIO, EntryPoint = "CGImageSourceGetCount")]
    private static extern nuint SourceCount(nint source);

    [DllImport(ImageIO, EntryPoint = "CGImageSourceCreateThumbnailAtIndex")]
    private static extern nint Thumbnail(nint source, nuint index, nint options);

    [DllImport(ImageIO, EntryPoint = "CGImageDestinationCreateWithData")]
    private static extern nint DestinationCreate(nint data, nint type, nuint count, nint options);

    [DllImport(ImageIO, EntryPoint = "CGImageDestinationAddImage")]
    private static extern void DestinationAdd(nint destination, nint image, nint properties);

    /// <summary>
    /// Returns nonzero on success; the CFData holds complete encoded bytes only after this
    /// succeeds.
    /// </summary>
    [DllImport(ImageIO, EntryPoint = "CGImageDestinationFinalize")]
    private static extern byte DestinationFinalize(nint destination);

    [DllImport(CoreGraphics, EntryPoint = "CGImageGetWidth")]
    private static extern nuint ImageWidth(nint image);

    [DllImport(CoreGraphics, EntryPoint = "CGImageGetHeight")]
    private static extern nuint ImageHeight(nint image);

    /// <summary>Decodes the single complete image represented by the source bytes.</summary>
    protected override DecodedRaster? Decode(ReadOnlyMemory<byte> source)
    {
        var image = CreateSource(source);
        return image == 0 ? null : new ImageSource(image);
    }

    /// <summary>Allocates, validates, and releases the source data and image.</summary>
    private static nint CreateSource(ReadOnlyMemory<byte> source)
    {
        // CFDataCreate copies from a managed array, so the memory is copied to one first; a 2 MB
        // attachment is therefore copied twice before decoding.
        var bytes = source.ToArray();
        var data = MacOsCoreFoundation.DataCreate(0, bytes, bytes.Length);
        if (data == 0)
        {
            return 0;
        }
        try
        {
            var image = SourceCreate(data, 0);
            // A count of zero means there is no image at index 0, so a later thumbnail request
            // would fail; rejecting it here makes Decode return null instead.
            if (image != 0 && SourceCount(image) == 0)
            {
                // Some valid files can yield a CGImageSource without yielding an
                // image. Release the empty source instead of retaining it.
                MacOsCoreFoundation.Release(image);
                return 0;
            }
            return image;
        }
        finally
        {
            // Released on every path because a created source holds its own reference to the data.
            MacOsCoreFoundation.Release(data);
        }
    }

    /// <summary>Creates a transformed thumbnail constrained to one output axis.</summary>
    private static nint Thumbnail(nint imageSource, int maxPixelSize)
    {
        // The type code equals IntNumberType, matching the ref int overload; a long edge of 512
        // becomes an integer CFNumber 512.
        var maximumSize = MacOsCoreFoundation.NumberCreate(0, 9, ref maxPixelSize);
        if (maximumSize == 0)
        {
            return 0;
        }
        try
        {
            var always = MacOsCoreFoundation.Constant("kCFBooleanTrue");
            // FromImageAlways builds from the full image instead of an embedded thumbnail,
            // WithTransform applies the stored orientation, and MaxPixelSize caps the longer side,
            // so a 4000x3000 photo with 512 gives 512x384.
            var options = Dictionary(
                new[] { FromImageAlwaysKey, WithTransformKey, MaxPixelSizeKey },
                new[] { always, always, maximumSize });
            if (options == 0)
            {
                return 0;
            }
            try
            {
                // Index 0 is used, so only the first image of a multi-image file becomes the
                // preview.
                return Thumbnail(imageSource, 0, options);
            }
            finally
            {
                // The dictionary retains its keys and values, so both it and maximumSize can be
                // released once the thumbnail call returns.
                MacOsCoreFoundation.Release(options);
            }
        }
        finally
        {
            MacOsCoreFoundation.Release(maximumSize);
        }
    }

    /// <summary>Writes one image to mutable CFData and retains the finalized bytes.</summary>
    private static byte[]? Write(nint image, nint type, double? quality)
    {
        // Capacity 0 lets the mutable data grow as the destination writes into it.
        var data = MacOsCoreFoundation.DataCreateMutable(0, 0);
        if (data == 0)
        {
            return null;
        }
        try
        {
            // A count of 1 declares exactly one image, matching the single DestinationAdd below.
            var destination = DestinationCreate(data, type, 1, 0);
            if (destination == 0)
            {
                return null;
            }
            try
            {
                var properties = quality is null ? 0 : QualityProperties(quality.GetValueOrDefault());
                // Properties are released even if the add throws; zero means PNG, or JPEG whose
                // quality dictionary could not be created, and ImageIO defaults then apply.
                try { DestinationAdd(destination, image, properties); } finally { if (properties != 0) { MacOsCoreFoundation.Release(properties); } }
                // A failed finalize returns null, so callers receive no partial output.
                if (DestinationFinalize(destination) == 0)
                {
                    return null;
                }
            }
            finally
            {
                // The destination is released before the bytes are read; the CFData stays alive
                // until the outer finally.
                MacOsCoreFoundation.Release(destination);
            }
            // The checked cast throws OverflowException instead of wrapping if the encoded length
            // exceeds int.MaxValue.
            var length = checked((int)MacOsCoreFoundation.DataLength(data));
            var buffer = new byte[length];
            if (length > 0)
            {
                Marshal.Copy(MacOsCoreFoundation.DataBytes(data), buffer, 0, length);
            }
            return buffer;
        }
        finally
        {
            MacOsCoreFoundation.Release(data);
        }
    }

    /// <summary>Creates the immutable property dictionary used for lossy JPEG output.</summary>
    private static nint QualityProperties(double quality)
    {
        // The type code equals DoubleNumberType, matching the ref double overload; a quality of
        // 0.8 is stored as a double.
        var value = MacOsCoreFoundation.NumberCreate(0, 13, ref quality);
        if (value == 0)
        {
            return 0;
        }
        try
        {
            // Returns zero if the dictionary cannot be created, and Write then adds the image
            // without properties.
            return Dictionary(new[] { LossyQualityKey }, new[] { value });
        }
        finally
        {
            MacOsCoreFoundation.Release(value);
        }
    }

    /// <summary>
    /// The kCFType callbacks make the dictionary retain keys and values and release them with
    /// itself, so callers may drop their own references afterwards.
    /// </summary>
    private static nint Dictionary(nint[] keys, nint[] values) => MacOsCoreFoundation.DictionaryCreate(
        0,
        keys,
        values,
        keys.Length,
        MacOsCoreFoundation.Address("kCFTypeDictionaryKeyCallBacks"),
        MacOsCoreFoundation.Address("kCFTypeDictionaryValueCallBacks"));

    /// <summary>
    /// GetExport gives the address of the exported global; ReadIntPtr loads the CFString pointer
    /// stored there, which is what the option dictionaries use as keys.
    /// </summary>
    private static nint ImageIOConstant(string name) => Marshal.ReadIntPtr(NativeLibrary.GetExport(ImageIOLibrary, name));

    /// <summary>
    /// Appends a NUL because CFStringCreateWithCString reads up to a terminator; allocator 0
    /// selects the default allocator.
    /// </summary>
    private static nint TypeString(string value) => MacOsCoreFoundation.StringCreate(0, Encoding.UTF8.GetBytes(value + "\0"), MacOsCoreFoundation.StringEncodingUtf8);
}

/// <summary>
/// Holds the CoreFoundation imports shared by the encoder and the file metadata reader; results of
/// its Create and Copy calls belong to the caller and go to Release.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal static class MacOsCoreFoundation
{
    internal const string Framework = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    internal const uint StringEncodingUtf8 = 134217984;
    internal const nint IntNumberType = (nint)9;
    internal const nint DoubleNumberType = (nint)13;
    private static readonly nint Library = NativeLibrary.Load(Framework);

    [DllImport(Framework, EntryPoint = "CFRelease")] internal static extern void Release(nint value);
    [DllImport(Framework, EntryPoint = "CFBooleanGetValue")] internal static extern byte BooleanValue(nint value);
    [DllImport(Framework, EntryPoint = "CFStringCreateWithCString")] internal static extern nint StringCreate(nint allocator, byte[] nulTerminatedUtf8, uint encoding);
    [DllImport(Framework, EntryPoint = "CFDictionaryCreate")] internal static extern nint DictionaryCreate(nint allocator, nint[] keys, nint[] values, nint count, nint keyCallBacks, nint valueCallBacks);
    [DllImport(Framework, EntryPoint = "CFDataCreate")] internal static extern nint DataCreate(nint allocator, byte[] bytes, nint length);
    [DllImport(Framework, EntryPoint = "CFDataCreateMutable")] internal static extern nint DataCreateMutable(nint allocator, nint capacity);
    [DllImport(Framework, EntryPoint = "CFDataGetLength")] internal static extern nint DataLength(nint data);
    [DllImport(Framework, EntryPoint = "CFDataGetBytePtr")] internal static extern nint DataBytes(nint data);
    [DllImport(Framework, EntryPoint = "CFNumberCreate")] internal static extern nint NumberCreate(nint allocator, nint type, ref int value);
    [DllImport(Framework, EntryPoint = "CFNumberCreate")] internal static extern nint NumberCreate(nint allocator, nint type, ref double value);
    [DllImport(Framework, EntryPoint = "CFURLCreateFromFileSystemRepresentation")] internal static extern nint CreateUrl(nint allocator, byte[] path, nint length, byte isDirectory);
    [DllImport(Framework, EntryPoint = "CFURLCopyResourcePropertyForKey")] internal static extern byte CopyProperty(nint url, nint key, out nint value, out nint error);
    [DllImport(Framework, EntryPoint = "CFUserNotificationCreate")] internal static extern nint UserNotificationCreate(nint allocator, double timeout, nuint flags, out int error, nint dictionary);
    [DllImport(Framework, EntryPoint = "CFUserNotificationReceiveResponse")] internal static extern int UserNotificationReceiveResponse(nint note, double timeout, out nuint responseFlags);
    [DllImport(Framework, EntryPoint = "CFUserNotificationCancel")] internal static extern int UserNotificationCancel(nint note);

    /// <summary>
    /// Constant reads the pointer stored in an exported global such as kCFBooleanTrue, while
    /// Address returns the global's own address, which is how the dictionary callback structures
    /// are passed.
    /// </summary>
    internal static nint Constant(string name) => Marshal.ReadIntPtr(Address(name));
    internal static nint Address(string name) => NativeLibrary.GetExport(Library, name);
}
