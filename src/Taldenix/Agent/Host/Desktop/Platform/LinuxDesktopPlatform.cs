using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Theming;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>
/// The desktop platform on Linux, composed from what the host already has: the unsupported
/// defaults for every native service this system has no backend for, the flat install layout,
/// and the POSIX file, lock and process pieces that run here.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class LinuxDesktopPlatform(string executableDirectory) : IDesktopPlatform
{
    internal static PlatformDefaults Defaults { get; } = new(
        "/tmp",
        ["~/.agents", "~/.gitconfig", "~/.config/git", "~/.ssh", "~/.nuget", "~/.dotnet", "~/.config/gh"]);

    public IAppLayout Layout { get; } = new FlatAppLayout(executableDirectory, "taldenix.png", string.Empty);

    public ISessionStoreLocks SessionStoreLocks { get; } = new PosixSessionStoreLocks();

    public void PrepareProcess()
    {
        DurableFile.UseDirectorySync(new PosixDirectorySync());
        FileModes.Use(new PosixFileModes());
        PathRules.Use(SdkPlatform.CreatePathRules());
        HostOperatingSystem.Use("linux");
        RegularFile.UseProbe(new LinuxRegularFileProbe());
    }

    public void AddServices(IServiceCollection services, PlatformPaths paths)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(paths);
        UnsupportedPlatformServices.Add(services);
        services.AddSingleton<IFileMetadata, LinuxFileMetadata>();
        services.AddSingleton(Defaults);
        services.AddSingleton(SessionStoreLocks);
        services.AddSingleton<IOperatingSystemDescription, LinuxOperatingSystemDescription>();
        services.AddSingleton<IProcessTable, LinuxProcessTable>();
        services.AddSingleton<IFontFallbacks, LinuxFontFallbacks>();
        services.AddSingleton<IAppMenuPresence>(new AppMenuPresence(false));
        services.AddSingleton<ICommandShell>(new PosixBashShell());
        services.AddSingleton<ITerminalShell>(new PosixTerminalShell("/bin/bash"));
        // The scope authority is resolved at the first start only, since it is built over this
        // provider; the data stores a confined command may not reach come from the host's read scope.
        services.AddSingleton<ICommandSandboxProvider>(provider => new LinuxProcessProvider(
            provider.GetRequiredService<IProcessTable>(),
            Path.Combine(executableDirectory, "Taldenix.Agent.Host.Helper"),
            provider.GetService<ProcessPathEnvironment>(),
            (target, token) => SandboxedProcessStarter.ScopeTemporaryDirectories(provider.GetRequiredService<HostScopeAuthority>())(target, token),
            token => SandboxedProcessStarter.DataStoreDenials(provider.GetRequiredService<HostScopeAuthority>(),
                provider.GetRequiredService<AgentReadScope>)(token)));
    }
}

/// <summary>The distribution's name from /etc/os-release, else the kernel's.</summary>
[SupportedOSPlatform("linux")]
internal sealed class LinuxOperatingSystemDescription : IOperatingSystemDescription
{
    public string Describe()
    {
        const string Release = "/etc/os-release";
        if (File.Exists(Release))
        {
            foreach (var line in File.ReadLines(Release))
            {
                if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                    return line["PRETTY_NAME=".Length..].Trim('"') + " (" + RuntimeInformation.OSArchitecture + ")";
            }
        }
        return RuntimeInformation.OSDescription;
    }
}

/// <summary>The processes of one session, read from each /proc/PID/stat (field 6 is the session).</summary>
[SupportedOSPlatform("linux")]
internal sealed class LinuxProcessTable : IProcessTable
{
    public IReadOnlyList<int> InSession(int sessionId)
    {
        var found = new List<int>();
        foreach (var directory in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(directory), out var pid))
                continue;
            try
            {
                var stat = File.ReadAllText(Path.Combine(directory, "stat"));
                // The command name in parentheses may hold spaces, so fields are counted after it.
                var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
                if (fields.Length > 3 && int.TryParse(fields[3], out var session) && session == sessionId)
                    found.Add(pid);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // The process ended while the table was read.
            }
        }
        return found;
    }
}

/// <summary>The fallback families fontconfig offers on most distributions.</summary>
internal sealed class LinuxFontFallbacks : IFontFallbacks
{
    public IReadOnlyList<string> Families { get; } = ["DejaVu Sans", "Noto Sans", "Noto Color Emoji"];
}

/// <summary>Whether a path, followed through links, is a regular file rather than a folder or a
/// device.</summary>
[SupportedOSPlatform("linux")]
internal sealed class LinuxRegularFileProbe : IRegularFileProbe
{
    public bool IsRegularFile(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var info = new FileInfo(path);
        var target = info.LinkTarget is null ? info : info.ResolveLinkTarget(true) as FileInfo;
        return target is { Exists: true } && (target.Attributes & (FileAttributes.Directory | FileAttributes.Device)) == 0
            && !target.FullName.StartsWith("/dev/", StringComparison.Ordinal);
    }
}
