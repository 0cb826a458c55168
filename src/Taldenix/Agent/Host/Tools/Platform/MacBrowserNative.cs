/*
 * Lets managed code await Objective-C methods that report back through a completion block, and
 * turns captured window images into PNG bytes. CallAsync builds a block by hand, with a GCHandle
 * to a TaskCompletionSource in its last field, and copies it to the heap. The native method calls
 * Complete with its result or error, and Complete settles the task. When the runtime drops its
 * last reference to the heap block, Dispose frees the handle. The remaining members are thin
 * bindings over the Objective-C runtime, CoreFoundation, ImageIO and CoreGraphics that callers
 * combine for messaging, strings, arrays and geometry.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Taldenix.Agent.Host.Tools.Platform;

[SupportedOSPlatform("macos")]
internal static class MacBrowserNative
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string ImageIO = "/System/Library/Frameworks/ImageIO.framework/ImageIO";
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    /// <summary>
    /// These static fields keep the delegates alive so their native function pointers stay valid
    /// for the whole process. Static initializers run in textual order, and the DescriptorHandle
    /// constructor reads CopyRoot and DisposeRoot, so these three must stay above Descriptor.
    /// </summary>
    private static readonly Completion CompletionRoot = Complete;
    private static readonly CopyBlock CopyRoot = Copy;
    private static readonly DisposeBlock DisposeRoot = Dispose;
    private static readonly DescriptorHandle Descriptor = new();
    /// <summary>
    /// This is the class pointer written into each hand-built block, so that _Block_copy treats the
    /// literal as a stack block and makes a heap copy.
    /// </summary>
    private static readonly nint BlockClass = NativeLibrary.GetExport(
        NativeLibrary.Load("/usr/lib/libSystem.B.dylib"), "_NSConcreteStackBlock");
    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "_Block_copy")]
    private static extern nint BlockCopy(nint block);
    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "_Block_release")]
    private static extern void BlockRelease(nint block);
    [DllImport(ObjC, EntryPoint = "objc_getClass", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)] internal static extern nint Class(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)] internal static extern nint Selector(string name);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] internal static extern nint Send(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] internal static extern nint Send(nint receiver, nint selector, nint arg);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] internal static extern nint Send(nint receiver, nint selector, nint first, nint second, nint third);
    /// <summary>
    /// The two byte arguments carry Objective-C BOOL values, followed by a completion block from
    /// CallAsync.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] internal static extern nint Send(nint receiver, nint selector, byte first, byte second, nint block);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern Rect GetRectPlain(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend_stret")] private static extern Rect GetRectStret(nint receiver, nint selector);
    /// <summary>
    /// Rect is four doubles (32 bytes). On x64 a struct that large comes back through a hidden
    /// pointer, so it needs objc_msgSend_stret; on arm64 plain objc_msgSend returns it.
    /// </summary>
    internal static Rect GetRect(nint receiver, nint selector) => RuntimeInformation.ProcessArchitecture == Architecture.X64 ? GetRectStret(receiver, selector) : GetRectPlain(receiver, selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] internal static extern float GetFloat(nint receiver, nint selector);
    [DllImport(CoreFoundation, EntryPoint = "CFRelease")] internal static extern void CFRelease(nint value);
    [DllImport(CoreFoundation, EntryPoint = "CFRetain")] internal static extern nint CFRetain(nint value);
    [DllImport(CoreFoundation, EntryPoint = "CFDataCreateMutable")] private static extern nint CFDataCreateMutable(nint allocator, nint capacity);
    [DllImport(CoreFoundation, EntryPoint = "CFDataGetLength")] private static extern nint CFDataGetLength(nint data);
    [DllImport(CoreFoundation, EntryPoint = "CFDataGetBytePtr")] private static extern nint CFDataGetBytePtr(nint data);
    [DllImport(ImageIO, EntryPoint = "CGImageDestinationCreateWithData")] private static extern nint CGImageDestinationCreateWithData(nint data, nint type, nuint count, nint options);
    [DllImport(ImageIO, EntryPoint = "CGImageDestinationAddImage")] private static extern void CGImageDestinationAddImage(nint destination, nint image, nint properties);
    [DllImport(ImageIO, EntryPoint = "CGImageDestinationFinalize")][return: MarshalAs(UnmanagedType.I1)] private static extern bool CGImageDestinationFinalize(nint destination);
    [DllImport(CoreGraphics, EntryPoint = "CGImageGetWidth")]
    internal static extern nuint CGImageGetWidth(nint image);
    [DllImport(CoreGraphics, EntryPoint = "CGImageGetHeight")]
    internal static extern nuint CGImageGetHeight(nint image);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Completion(nint block, nint result, nint error);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CopyBlock(nint destination, nint source);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DisposeBlock(nint block);

    internal static nint Get(nint value, string selector) => Send(value, Selector(selector));
    /// <summary>
    /// Uses alloc followed by init, so the caller owns the returned object.
    /// </summary>
    internal static nint New(string name) => Get(Get(Class(name), "alloc"), "init");
    /// <summary>
    /// Returns an empty string for a zero object or a null UTF8String result.
    /// </summary>
    internal static string Text(nint value) => value == 0 ? string.Empty : Marshal.PtrToStringUTF8(Get(value, "UTF8String")) ?? string.Empty;
    internal static nint String(string value)
    {
        var utf8 = Marshal.StringToCoTaskMemUTF8(value);
        // The UTF-8 buffer is freed right after the call, because the new NSString copies the
        // bytes.
        try { return Send(Class("NSString"), Selector("stringWithUTF8String:"), utf8); }
        finally { Marshal.FreeCoTaskMem(utf8); }
    }
    /// <summary>
    /// Enumeration is lazy, so the array must stay alive until the caller has finished iterating.
    /// The count goes through a checked cast and throws rather than wrapping if it exceeds int.
    /// </summary>
    internal static IEnumerable<nint> Array(nint array)
    {
        var n = checked((int)Get(array, "count"));
        for (var i = 0; i < n; i++) yield return Send(array, Selector("objectAtIndex:"), i);
    }
    internal static string Error(nint error) => Text(Get(error, "localizedDescription"));
    internal static Task<nint> CallAsync(Action<nint> start)
    {
        var operation = new TaskCompletionSource<nint>(TaskCreationOptions.RunContinuationsAsynchronously);
        var handle = GCHandle.Alloc(operation);
        // The 40-byte literal holds, in order: class pointer, flags, a reserved word, the invoke
        // pointer (Complete), the descriptor pointer, and the GCHandle at offset 32.
        var literal = Marshal.AllocHGlobal(40);
        nint block = 0;
        try
        {
            Marshal.WriteIntPtr(literal, 0, BlockClass);
            Marshal.WriteInt32(literal, 8, 0x02000000);
            Marshal.WriteInt32(literal, 12, 0);
            Marshal.WriteIntPtr(literal, 16, Marshal.GetFunctionPointerForDelegate(CompletionRoot));
            Marshal.WriteIntPtr(literal, 24, Descriptor.DangerousGetHandle());
            Marshal.WriteIntPtr(literal, 32, GCHandle.ToIntPtr(handle));
            // The heap copy is independent of the literal, so the literal is freed in finally. If
            // the copy fails, the handle is freed there too; otherwise the heap block owns it.
            block = BlockCopy(literal);
            if (block == 0) throw new InvalidOperationException("The native completion could not be allocated.");
        }
        finally { Marshal.FreeHGlobal(literal); if (block == 0) handle.Free(); }
        // This releases only the caller's own reference. The started operation is expected to hold
        // its own copy until it calls Complete.
        try { start(block); } finally { BlockRelease(block); }
        return operation.Task;
    }
    private static void Complete(nint block, nint result, nint error)
    {
        // Offset 32 is where CallAsync stored the handle, so the block passed in here carries it
        // too.
        var operation = (TaskCompletionSource<nint>)GCHandle.FromIntPtr(Marshal.ReadIntPtr(block, 32)).Target!;
        try
        {
            if (error != 0) operation.TrySetException(new InvalidOperationException(Error(error)));
            else
            {
                // The result is retained so that the awaiting code owns it and must CFRelease it.
                // If the task was already settled, the extra retain is dropped again.
                var owned = result == 0 ? 0 : CFRetain(result);
                if (!operation.TrySetResult(owned) && owned != 0) CFRelease(owned);
            }
        }
        catch (Exception ex) { operation.TrySetException(ex); }
    }
    /// <summary>
    /// The runtime has already copied the block's bytes, including the handle field, so there is
    /// nothing more to copy.
    /// </summary>
    private static void Copy(nint destination, nint source)
    {
    }
    /// <summary>
    /// This runs when the last reference to the heap block goes away, so each handle from CallAsync
    /// is freed exactly once.
    /// </summary>
    private static void Dispose(nint block) => GCHandle.FromIntPtr(Marshal.ReadIntPtr(block, 32)).Free();
    /// <summary>
    /// Encodes a single image into an in-memory CFData as PNG. Both the data and the destination
    /// are released in finally, whether encoding succeeds or fails.
    /// </summary>
    internal static byte[] Png(nint image)
    {
        var data = CFDataCreateMutable(0, 0);
        var destination = CGImageDestinationCreateWithData(data, String("public.png"), 1, 0);
        try
        {
            if (destination == 0) throw new InvalidOperationException("The window image cannot be encoded.");
            CGImageDestinationAddImage(destination, image, 0);
            if (!CGImageDestinationFinalize(destination)) throw new InvalidOperationException("The window image cannot be encoded.");
            // The length goes through a checked cast, so a length above int.MaxValue throws
            // instead of wrapping.
            var bytes = new byte[checked((int)CFDataGetLength(data))];
            Marshal.Copy(CFDataGetBytePtr(data), bytes, 0, bytes.Length);
            return bytes;
        }
        finally { if (destination != 0) CFRelease(destination); CFRelease(data); }
    }

    internal readonly record struct Point(double X, double Y);
    internal readonly record struct Size(double Width, double Height);
    internal readonly record struct Rect(Point Origin, Size Size);

    /// <summary>
    /// A descriptor of 32 bytes shared by every block: a reserved word, the block size of 40 (the
    /// size of CallAsync's literal), then the copy and dispose helpers. Because it lives in a
    /// static field, it is only freed if the handle is released.
    /// </summary>
    private sealed class DescriptorHandle : SafeHandle
    {
        internal DescriptorHandle()
            : base(0, true)
        {
            SetHandle(Marshal.AllocHGlobal(32));
            Marshal.WriteInt64(handle, 0, 0);
            Marshal.WriteInt64(handle, 8, 40);
            Marshal.WriteIntPtr(handle, 16, Marshal.GetFunctionPointerForDelegate(CopyRoot));
            Marshal.WriteIntPtr(handle, 24, Marshal.GetFunctionPointerForDelegate(DisposeRoot));
        }
        public override bool IsInvalid => handle == 0;
        protected override bool ReleaseHandle()
        {
            Marshal.FreeHGlobal(handle);
            return true;
        }
    }
}
