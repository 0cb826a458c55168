using System.Runtime.InteropServices;

namespace Taldenix.Chromium.Service.Platform.MacOS;

/// <summary>
/// An NSApplication subclass built at run time that answers the two members
/// Chromium's NSApp categories test, isHandlingSendEvent and
/// setHandlingSendEvent:, and keeps that flag set while sendEvent:
/// dispatches an event. The service installs it before Chromium initializes.
/// </summary>
internal static class MacApplication
{
    /// <summary>
    /// Registers the subclass once and makes it the shared application, so NSApp answers the
    /// members Chromium tests.
    /// </summary>
    internal static unsafe void Install()
    {
        nsApplication = objc_getClass("NSApplication");
        var subclass = objc_allocateClassPair(nsApplication, "TaldenixChromiumApplication", 0);
        // Zero means the class already exists, so it was installed before.
        if (subclass == 0)
        {
            return;
        }

        class_addMethod(subclass, sel_registerName("isHandlingSendEvent"),
            (nint)(delegate* unmanaged<nint, nint, byte>)&IsHandlingSendEvent, "c@:");
        class_addMethod(subclass, sel_registerName("setHandlingSendEvent:"),
            (nint)(delegate* unmanaged<nint, nint, byte, void>)&SetHandlingSendEvent, "v@:c");
        class_addMethod(subclass, sel_registerName("sendEvent:"),
            (nint)(delegate* unmanaged<nint, nint, nint, void>)&SendEvent, "v@:@");
        foreach (var name in new[] { "CrAppProtocol", "CrAppControlProtocol", "CefAppProtocol" })
        {
            var protocol = objc_getProtocol(name);
            if (protocol != 0)
            {
                class_addProtocol(subclass, protocol);
            }
        }
        objc_registerClassPair(subclass);
        Send(subclass, sel_registerName("sharedApplication"));
    }

    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    /// <summary>
    /// Matches the objc_super layout that objc_msgSendSuper expects: receiver, then the class whose
    /// superclass is searched.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ObjcSuper
    {
        public nint Receiver;
        /// <summary>
        /// Holds the NSApplication class itself, so the call reaches NSApplication's own
        /// sendEvent:.
        /// </summary>
        public nint SuperClass;
    }

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(ObjC, EntryPoint = "objc_allocateClassPair")]
    private static extern nint objc_allocateClassPair(
        nint superclass, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, nint extraBytes);

    [DllImport(ObjC, EntryPoint = "objc_registerClassPair")]
    private static extern void objc_registerClassPair(nint cls);

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(ObjC, EntryPoint = "class_addMethod")]
    private static extern bool class_addMethod(
        nint cls, nint sel, nint imp, [MarshalAs(UnmanagedType.LPUTF8Str)] string types);

    [DllImport(ObjC, EntryPoint = "class_addProtocol")]
    private static extern bool class_addProtocol(nint cls, nint protocol);

    [DllImport(ObjC, EntryPoint = "objc_getProtocol")]
    private static extern nint objc_getProtocol([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector);

    /// <summary>
    /// The last argument carries the event pointer for a one-argument selector.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSendSuper")]
    private static extern void SendSuper(ref ObjcSuper super, nint selector, nint arg);

    /// <summary>
    /// One process-wide flag, since there is a single NSApp.
    /// </summary>
    private static bool handlingSendEvent;
    private static nint nsApplication;

    /// <summary>
    /// Called by the Objective-C runtime; the BOOL result is one byte, 1 for yes.
    /// </summary>
    [UnmanagedCallersOnly]
    private static byte IsHandlingSendEvent(nint self, nint sel)
        => handlingSendEvent ? (byte)1 : (byte)0;

    [UnmanagedCallersOnly]
    private static void SetHandlingSendEvent(nint self, nint sel, byte value)
        => handlingSendEvent = value != 0;

    // The override exists only to keep the flag straight while NSApplication's
    // own sendEvent: dispatches the event.
    [UnmanagedCallersOnly]
    private static void SendEvent(nint self, nint sel, nint nsEvent)
    {
        // Kept so nested sendEvent: calls leave the flag set until the outermost call returns.
        var previous = handlingSendEvent;
        handlingSendEvent = true;
        var super = new ObjcSuper { Receiver = self, SuperClass = nsApplication };
        SendSuper(ref super, sel, nsEvent);
        // Not reached if the dispatch does not return normally, so the flag would stay set.
        handlingSendEvent = previous;
    }
}
