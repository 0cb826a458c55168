using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace Taldenix.Agent.Host.Hosting;

/// <summary>
/// The POSIX interop names macOS's C library by its path (<c>/usr/lib/libSystem.B.dylib</c>). On
/// Linux, where the program runs in macOS's place, that path resolves to the C library instead, so
/// the same calls (dup, read, write, kill, open, …) reach libc.
/// </summary>
internal static class SystemLibraryResolver
{
    private const string MacSystemLibrary = "/usr/lib/libSystem.B.dylib";

    [ModuleInitializer]
    internal static void Install()
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        AssemblyLoadContext.Default.ResolvingUnmanagedDll += static (_, name) =>
            name == MacSystemLibrary ? NativeLibrary.Load("libc.so.6") : IntPtr.Zero;
    }
}
