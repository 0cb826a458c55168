using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>The effective user's account record, read from the password database rather than the
/// environment.</summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
internal static class PosixAccount
{
    private const string Library = "/usr/lib/libSystem.B.dylib";

    [DllImport(Library, EntryPoint = "geteuid")]
    private static extern uint EffectiveUser();

    [DllImport(Library, EntryPoint = "getpwuid", SetLastError = true)]
    private static extern nint PasswordEntry(uint user);

    /// <summary>The account's home folder, or null when the user has no entry.</summary>
    internal static string? Home()
    {
        var entry = PasswordEntry(EffectiveUser());
        if (entry == 0) return null;
        // pw_dir follows pw_name, pw_passwd, pw_uid and pw_gid; macOS puts pw_change, pw_class and
        // pw_gecos before it, Linux only pw_gecos.
        var offset = OperatingSystem.IsMacOS() ? 48 : 32;
        return Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(entry, offset));
    }
}
