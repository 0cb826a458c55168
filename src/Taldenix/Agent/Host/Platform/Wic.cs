/*
 * Declares the COM interop that Windows Imaging Component code here calls through. That covers a
 * factory made with CoCreateInstance, memory streams from shlwapi, and interface declarations
 * whose slot order must match the native vtables. The factory hands out decoders over a stream,
 * format converters, scalers, flip-rotators and encoders. ReadStream feeds a decoder, WriteStream
 * receives an encoder's output and Contents copies that output into a byte array.
 * OrientationTransform and WriteQuality each take hold of a COM object and drop it through Release
 * in a finally block, so a throwing call still lets go of its reference.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;

namespace Taldenix.Agent.Host.Platform;

/// <summary>
/// The Windows Imaging Component pieces the attachment preview encoder uses: the factory, memory
/// streams, the well-known format GUIDs, the orientation lookup and the JPEG quality option.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Wic
{
    /// <summary>
    /// The class id that CreateFactory passes to CoCreateInstance.
    /// </summary>
    private static readonly Guid ImagingFactoryClass = new("cacaf262-9370-4615-a13b-9f5539da4c0a");
    /// <summary>
    /// The CLSCTX value that asks for an in-process server.
    /// </summary>
    private const uint InprocServer = 1;
    /// <summary>
    /// Compared against PropVariant.Type, so only an unsigned 16-bit orientation is read.
    /// </summary>
    private const ushort VariantUInt16 = 18;

    /// <summary>
    /// Pixel format and container GUIDs, passed by reference to the converter and encoder methods
    /// below.
    /// </summary>
    internal static readonly Guid Pbgra32 = new("6fddc324-4e03-4bfe-b185-3d77768dc910");
    internal static readonly Guid Bgra32 = new("6fddc324-4e03-4bfe-b185-3d77768dc90f");
    internal static readonly Guid Bgr24 = new("6fddc324-4e03-4bfe-b185-3d77768dc90c");
    internal static readonly Guid Png = new("1b7cfaf4-713f-473c-bbcd-6137425faeaf");
    internal static readonly Guid Jpeg = new("19e4a5aa-5662-4fc5-a0c0-1758028e1057");

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception and marshals the final out
    /// parameter as the return value.
    /// </summary>
    [DllImport("ole32.dll", ExactSpelling = true, PreserveSig = false)]
    [return: MarshalAs(UnmanagedType.Interface)]
    private static extern IWICImagingFactory CoCreateInstance(in Guid clsid, nint outer, uint context, in Guid iid);

    /// <summary>
    /// The HRESULT this returns is ignored by its one caller.
    /// </summary>
    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int PropVariantClear(ref PropVariant value);

    /// <summary>
    /// Returns null on failure; ReadStream and WriteStream turn that null into a COMException.
    /// </summary>
    [DllImport("shlwapi.dll", ExactSpelling = true)]
    private static extern IStream? SHCreateMemStream(byte[]? initial, uint size);

    /// <summary>A new imaging factory.</summary>
    internal static IWICImagingFactory CreateFactory() =>
        CoCreateInstance(ImagingFactoryClass, 0, InprocServer, typeof(IWICImagingFactory).GUID);

    /// <summary>A memory stream over a copy of <paramref name="contents" />.</summary>
    internal static IStream ReadStream(byte[] contents) =>
        SHCreateMemStream(contents, (uint)contents.Length) ?? throw new COMException("The memory stream could not be created.");

    /// <summary>An empty memory stream that grows as an encoder writes to it.</summary>
    internal static IStream WriteStream() =>
        SHCreateMemStream(null, 0) ?? throw new COMException("The memory stream could not be created.");

    /// <summary>Everything written to <paramref name="stream" />.</summary>
    internal static byte[] Contents(IStream stream)
    {
        // STATFLAG_NONAME: only the size is wanted.
        stream.Stat(out var status, 1);
        // The checked cast throws OverflowException for a stream larger than int.MaxValue bytes,
        // instead of allocating with a wrapped size.
        var contents = new byte[checked((int)status.cbSize)];
        // Writing left the position at the end, so the stream is rewound to its start (origin 0)
        // before reading.
        stream.Seek(0, 0, 0);
        // The whole size is read in one call. Passing 0 for the count pointer means no count is
        // returned.
        stream.Read(contents, contents.Length, 0);
        return contents;
    }

    /// <summary>
    /// The WICBitmapTransformOptions that shows <paramref name="frame" /> upright, from its EXIF
    /// orientation; a frame without one, or without metadata at all, needs none.
    /// </summary>
    internal static uint OrientationTransform(IWICBitmapFrameDecode frame)
    {
        // A negative HRESULT is a failure. Formats without metadata land here and get no
        // transform.
        if (frame.GetMetadataQueryReader(out var reader) < 0 || reader is null)
        {
            // 0 means no transform at all.
            return 0;
        }
        try
        {
            // Starts zeroed so the reader has an empty variant to fill.
            var value = default(PropVariant);
            // A frame with metadata but no orientation tag also gets no transform.
            if (reader.GetMetadataByName("System.Photo.Orientation", ref value) < 0)
            {
                return 0;
            }
            // The value is read from the low 16 bits of the pointer-sized field. A variant of any
            // other type counts as orientation 0, which falls to the default arm.
            var orientation = value.Type == VariantUInt16 ? (ushort)value.Value : 0;
            // Clearing frees anything the variant owns. Worked example: orientation 6 maps to 1, a
            // quarter turn clockwise. Orientation 7 maps to 3 | 8 = 11, three quarter turns
            // followed by a horizontal flip.
            PropVariantClear(ref value);
            // The flip-rotator rotates clockwise first and flips after: 8 is a horizontal flip and
            // 16 a vertical one.
            return orientation switch
            {
                2 => 8u,
                3 => 2u,
                4 => 16u,
                5 => 1u | 8u,
                6 => 1u,
                7 => 3u | 8u,
                8 => 3u,
                _ => 0u,
            };
        }
        finally
        {
            // Runs on every path out of the try, including the early return when the tag is
            // missing.
            Release(reader);
        }
    }

    /// <summary>Sets the JPEG quality, from 0 to 1, in a frame's encoder options.</summary>
    /// <param name="options">The IPropertyBag2 pointer the encoder handed out with the frame.</param>
    /// <param name="quality">The quality.</param>
    internal static void WriteQuality(nint options, float quality)
    {
        // Wraps the raw pointer in a runtime callable wrapper. The finally block releases that
        // wrapper's reference, not the pointer the caller passed in.
        var bag = (IPropertyBag2)Marshal.GetObjectForIUnknown(options);
        try
        {
            // Only the name is set; every other PROPBAG2 field stays zero.
            var property = new PropBag2 { Name = "ImageQuality" };
            // Boxing the float means the Struct marshalling below passes it as a VARIANT holding a
            // 4-byte real.
            object value = quality;
            // The count is 1 because exactly one property and one value are passed by reference.
            bag.Write(1, ref property, ref value);
        }
        finally
        {
            Release(bag);
        }
    }

    /// <summary>Drops this process's reference to a COM object; null is ignored.</summary>
    internal static void Release(object? instance)
    {
        // The IsComObject check skips managed objects, for which ReleaseComObject would throw.
        if (instance is not null && Marshal.IsComObject(instance))
        {
            Marshal.ReleaseComObject(instance);
        }
    }
}

/// <summary>A PROPVARIANT: its type, then a value of at most two pointers.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct PropVariant
{
    /// <summary>
    /// Type plus three reserved words fill the first 8 bytes, as in the native layout.
    /// </summary>
    internal ushort Type;
    private ushort reserved1;
    private ushort reserved2;
    private ushort reserved3;
    /// <summary>
    /// Value and extra together reserve two pointers, making the struct 16 bytes on 32-bit and 24
    /// on 64-bit.
    /// </summary>
    internal nint Value;
    private nint extra;
}

/// <summary>A PROPBAG2: the name of an encoder option to write.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct PropBag2
{
    internal uint Type;
    internal ushort VariantType;
    internal ushort ClipFormat;
    internal uint Hint;
    /// <summary>
    /// The marshaller makes a native wide-string copy of the name for the duration of the call.
    /// </summary>
    [MarshalAs(UnmanagedType.LPWStr)] internal string Name;
    internal Guid Class;
}

// The interfaces below declare their methods in vtable order, as in wincodec.idl and ocidl.idl,
// up to the last one used; slots never called keep their place with pointer-typed parameters.

[ComImport, Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[SupportedOSPlatform("windows")]
internal interface IWICImagingFactory
{
    void CreateDecoderFromFilename(nint fileName, nint vendor, uint access, uint options, out nint decoder);
    /// <summary>
    /// Declared with a return value, so a failing decode throws rather than returning a code.
    /// </summary>
    IWICBitmapDecoder CreateDecoderFromStream(IStream stream, nint vendor, uint options);
    void CreateDecoderFromFileHandle(nint file, nint vendor, uint options, out nint decoder);
    void CreateComponentInfo(nint component, out nint info);
    void CreateDecoder(nint container, nint vendor, out nint decoder);
    /// <summary>
    /// The container GUID is passed by reference, for example Png or Jpeg from Wic.
    /// </summary>
    IWICBitmapEncoder CreateEncoder(ref Guid container, nint vendor);
    void CreatePalette(out nint palette);
    IWICFormatConverter CreateFormatConverter();
    IWICBitmapScaler CreateBitmapScaler();
    void CreateBitmapClipper(out nint clipper);
    /// <summary>
    /// The last slot used; no slots after it are declared.
    /// </summary>
    IWICBitmapFlipRotator CreateBitmapFlipRotator();
}

[ComImport, Guid("9edde9e7-8dee-47ea-99df-e6faf2ed44bf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[SupportedOSPlatform("windows")]
internal interface IWICBitmapDecoder
{
    void QueryCapability(nint stream, out uint capability);
    void Initialize(nint stream, uint options);
    void GetContainerFormat(out Guid container);
    void GetDecoderInfo(out nint info);
    void CopyPalette(nint palette);
    void GetMetadataQueryReader(out nint reader);
    void GetPreview(out nint preview);
    void GetColorContexts(uint count, nint contexts, out uint actual);
    void GetThumbnail(out nint thumbnail);
    uint GetFrameCount();
    /// <summary>
    /// Frames are numbered from 0 up to GetFrameCount minus one.
    /// </summary>
    IWICBitmapFrameDecode GetFrame(uint index);
}

[ComImport, Guid("00000120-a8f2-4877-ba0a-fd2b6645fb94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[SupportedOSPlatform("windows")]
internal interface IWICBitmapSource
{
    void GetSize(out uint width, out uint height);
    void GetPixelFormat(out Guid format);
    void GetResolution(out double dpiX, out double dpiY);
    void CopyPalette(nint palette);
    void CopyPixels(nint rectangle, uint stride, uint size, nint buffer);
}

[ComImport, Guid("3b16811b-6a43-4ec9-a813-3d930c13b940"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[SupportedOSPlatform("windows")]
internal interface IWICBitmapFrameDecode
{
    /// <summary>
    /// The five IWICBitmapSource methods are repeated here and in the interfaces below, because
    /// these interop declarations do not inherit base slots.
    /// </summary>
    void GetSize(out uint width, out uint height);
    void GetPixelFormat(out Guid format);
    void GetResolution(out double dpiX, out double dpiY);
    void CopyPalette(nint palette);
    void CopyPixels(nint rectangle, uint stride, uint size, nint buffer);
    // Formats without metadata answer with a failure code, which the orientation lookup reads.
    [PreserveSig]
    int GetMetadataQueryReader(out IWICMetadataQueryReader? reader);
}

[ComImport, Guid("30989668-e1c9-4597-b395-458eedb808df"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[SupportedOSPlatform("windows")]
internal interface IWICMetadataQueryReader
{
    void GetContainerFormat(out Guid container);
    void GetLocation(uint length, nint location, out uint actual);
    /// <summary>
    /// Returns the HRESULT, so a missing tag is a code that OrientationTransform checks, not an
    /// exception.
    /// </summary>
    [PreserveSig]
    int GetMetadataByName([MarshalAs(UnmanagedType.LPWStr)] string name, ref PropVariant value);
}

[ComImport, Guid("00000301-a8f2-4877-ba0a-fd2b6645fb94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[SupportedOSPlatform("windows")]
internal interface IWICFormatConverter
{
    void GetSize(out uint width, out uint height);
    void GetPixelFormat(out Guid format);
    void GetResolution(out double dpiX, out double dpiY);
    void CopyPalette(nint palette);
    void CopyPixels(nint rectangle, uint stride, uint size, nint buffer);
    /// <summary>
    /// The format GUID is passed by reference, for example Pbgra32, Bgra32 or Bgr24 from Wic.
    /// </summary>
    void Initialize(IWICBitmapSource source, ref Guid format, uint dither, nint palette,
        double alphaThresholdPercent, uint paletteTranslate);
}

[ComImport, Guid("00000302-a8f2-4877-ba0a-fd2b6645fb94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[SupportedOSPlatform("windows")]
internal interface IWICBitmapScaler
{
    void GetSize(out uint width, out uint height);
    void GetPixelFormat(out Guid format);
    void GetResolution(out double dpiX, out double dpiY);
    void CopyPalette(nint palette);
    void CopyPixels(nint rectangle, uint stride, uint size, nint buffer);
    void Initialize(IWICBitmapSource source, uint width, uint height, uint mode);
}

[ComImport, Guid("5009834f-2d6a-41ce-9e1b-17c5aff7a782"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[SupportedOSPlatform("windows")]
internal interface IWICBitmapFlipRotator
{
    void GetSize(out uint width, out uint height);
    void GetPixelFormat(out Guid format);
    void GetResolution(out double dpiX, out double dpiY);
    void CopyPalette(nint palette);
    void CopyPixels(nint rectangle, uint stride, uint size, nint buffer);
    /// <summary>
    /// The options are the transform flags that OrientationTransform returns.
    /// </summary>
    void Initialize(IWICBitmapSource source, uint options);
}

[ComImport, Guid("00000103-a8f2-4877-ba0a-fd2b6645fb94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[SupportedOSPlatform("windows")]
internal interface IWICBitmapEncoder
{
    void Initialize(IStream stream, uint cacheOption);
    void GetContainerFormat(out Guid container);
    void GetEncoderInfo(out nint info);
    void SetColorContexts(uint count, nint contexts);
    void SetPalette(nint palette);
    void SetThumbnail(nint thumbnail);
    void SetPreview(nint preview);
    /// <summary>
    /// The options pointer that comes out here is what WriteQuality takes.
    /// </summary>
    void CreateNewFrame(out IWICBitmapFrameEncode frame, out nint options);
    void Commit();
}

[ComImport, Guid("00000105-a8f2-4877-ba0a-fd2b6645fb94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[SupportedOSPlatform("windows")]
internal interface IWICBitmapFrameEncode
{
    /// <summary>
    /// Takes the options pointer from CreateNewFrame, so a quality written by WriteQuality must be
    /// in place before this call.
    /// </summary>
    void Initialize(nint options);
    void SetSize(uint width, uint height);
    void SetResolution(double dpiX, double dpiY);
    void SetPixelFormat(ref Guid format);
    void SetColorContexts(uint count, nint contexts);
    void SetPalette(nint palette);
    void SetThumbnail(nint thumbnail);
    void WritePixels(uint lineCount, uint stride, uint size, nint pixels);
    void WriteSource(nint source, nint rectangle);
    void Commit();
}

[ComImport, Guid("22f55882-280b-11d0-a8a9-00a0c90c2004"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[SupportedOSPlatform("windows")]
internal interface IPropertyBag2
{
    void Read(uint count, nint properties, nint log, nint values, nint results);
    /// <summary>
    /// The single property and value passed by reference stand in for the native arrays, which is
    /// why callers pass a count of 1.
    /// </summary>
    void Write(uint count, ref PropBag2 property, [MarshalAs(UnmanagedType.Struct)] ref object value);
}
