using System.Diagnostics.CodeAnalysis;
using Taldenix.Agent.Host.AppIdentity.MacOS;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;

namespace Taldenix.Agent.Host.Platform;

/// <summary>The one platform faced to the operating system.</summary>
/// <remarks>
/// <para>
/// This library holds every call into macOS, whichever of the two executables uses it, and
/// hands each of them its platform behind backend contracts.  Whatever is said of
/// this one place holds for both.
/// </para>
/// </remarks>
public static class PlatformComposition
{
    /// <summary>The rule the analyzer reports under, exactly as the compiler writes it.</summary>
    private const string Category = "Interoperability";

    /// <summary>The same rule for the platform-specific API analyzer.</summary>
    private const string Check = "CA1416:Validate platform compatibility";

    /// <summary>Why the exclusions below are true.</summary>
    private const string Reason = "This library is linked only into builds for its operating system (docs/platforms.md).";

    /// <summary>Builds the desktop platform the shell asks for.</summary>
    internal static IDesktopPlatform CreateDesktopPlatform(string executableDirectory) => OperatingSystem.IsLinux()
        ? new LinuxDesktopPlatform(executableDirectory)
        : OperatingSystem.IsMacOS()
            ? new MacOsDesktopPlatform(executableDirectory)
            : throw new PlatformNotSupportedException("This build has no desktop platform for this system.");

    /// <summary>Installs this platform's backend behind every seam the plugin and agent crossings declare.</summary>
    public static void InstallProcessBackends()
    {
        // These seams are static, so the backends installed here serve every caller in the
        // process; run this before the first file, path or process operation.
        DurableFile.UseDirectorySync(new PosixDirectorySync());
        FileModes.Use(new PosixFileModes());
        PathRules.Use(SdkPlatform.CreatePathRules());
        // Path rules come from the SDK's own factory, while every other backend here is built by
        // this library.
        HostOperatingSystem.Use("macos");
        RegularFile.UseProbe(new MacRegularFileProbe());
    }

    /// <summary>The store of per-session write locks for this platform.</summary>
    public static ISessionStoreLocks CreateSessionStoreLocks() => new PosixSessionStoreLocks();

    /// <summary>The driven HID's entitlement record for this platform.</summary>
    public static DriverPrerequisites CreateDriverPrerequisites() => MacDriverPrerequisites.Create();

    /// <summary>The file metadata source for this platform.</summary>
    public static IFileMetadata CreateFileMetadata() => new MacOsFileMetadata();

    /// <summary>The live-process view for this platform.</summary>
    public static IProcessTable CreateProcessTable() => new MacOsProcessTable();
}
