using System.Runtime.InteropServices;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// The Objective-C runtime calls the macOS pieces make: classes, selectors and protocols by name,
/// <c>objc_msgSend</c> in the argument shapes they use, autorelease pools and strings, runtime class
/// building, and the block layout for callbacks (a global block around a function pointer, and a
/// received block's invoke pointer).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal static partial class MacOsObjectiveC
{
    private const string Runtime = "/usr/lib/libobjc.A.dylib";

    [LibraryImport(Runtime, EntryPoint = "objc_getClass", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint Class(string name);

    [LibraryImport(Runtime, EntryPoint = "sel_registerName", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint Selector(string name);

    [LibraryImport(Runtime, EntryPoint = "objc_getProtocol", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint Protocol(string name);

    [LibraryImport(Runtime, EntryPoint = "objc_allocateClassPair", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint AllocateClassPair(nint superclass, string name, nuint extraBytes);

    [LibraryImport(Runtime, EntryPoint = "objc_registerClassPair")]
    internal static partial void RegisterClassPair(nint cls);

    [LibraryImport(Runtime, EntryPoint = "class_addProtocol")]
    internal static partial byte AddProtocol(nint cls, nint protocol);

    [LibraryImport(Runtime, EntryPoint = "class_addMethod", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial byte AddMethod(nint cls, nint selector, nint implementation, string types);

    [LibraryImport(Runtime, EntryPoint = "objc_autoreleasePoolPush")]
    internal static partial nint PushAutoreleasePool();

    [LibraryImport(Runtime, EntryPoint = "objc_autoreleasePoolPop")]
    internal static partial void PopAutoreleasePool(nint pool);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nint Send(nint receiver, nint selector);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nint Send(nint receiver, nint selector, nint argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nint Send(nint receiver, nint selector, nint first, nint second);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nint Send(nint receiver, nint selector, ulong first, nint second);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nint Send(nint receiver, nint selector, nuint first, nint second);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nint Send(nint receiver, nint selector, nint first, nint second, nint third);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nint Send(nint receiver, nint selector, nint first, nint second, [MarshalAs(UnmanagedType.U1)] bool third);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nint Send(nint receiver, nint selector, nint first, nint second, nint third, nint fourth);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial byte SendBool(nint receiver, nint selector, nuint argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial byte SendBool(nint receiver, nint selector, nint first, nint second, out nint error);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial int SendInt(nint receiver, nint selector);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nuint SendNUInt(nint receiver, nint selector);

    /// <summary>An autoreleased <c>NSString</c> with the text, for the pool around the call.</summary>
    internal static nint AutoreleasedString(string text)
    {
        var utf8 = Marshal.StringToCoTaskMemUTF8(text);
        try
        {
            return Send(Class("NSString"), Selector("stringWithUTF8String:"), utf8);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
        }
    }

    /// <summary>The function a received block calls: its invoke pointer, the field after isa, flags and reserved.</summary>
    internal static nint BlockInvoke(nint block) => Marshal.ReadIntPtr(block, 16);

    /// <summary>
    /// A global block (never copied or freed) whose invoke is <paramref name="invoke"/>, which takes
    /// the block itself as its first argument. Allocated once for the life of the process.
    /// </summary>
    internal static nint GlobalBlock(nint invoke)
    {
        const int BlockIsGlobal = 1 << 28;
        var descriptor = Marshal.AllocHGlobal(16);
        Marshal.WriteInt64(descriptor, 0, 0);
        Marshal.WriteInt64(descriptor, 8, 32);
        var block = Marshal.AllocHGlobal(32);
        var library = NativeLibrary.Load("/usr/lib/libSystem.B.dylib");
        Marshal.WriteIntPtr(block, 0, NativeLibrary.GetExport(library, "_NSConcreteGlobalBlock"));
        Marshal.WriteInt32(block, 8, BlockIsGlobal);
        Marshal.WriteInt32(block, 12, 0);
        Marshal.WriteIntPtr(block, 16, invoke);
        Marshal.WriteIntPtr(block, 24, descriptor);
        return block;
    }
}
