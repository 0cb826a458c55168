/*
 * Wires the cross-platform host to macOS backends through dependency injection. The constructor
 * fixes the executable folder, from which the bundle layout and the helper path are derived; that
 * helper path is then handed to the sandbox provider, its askpass, the relauncher and the upgrade
 * platform. AddServices registers every backend as a singleton, most through factory lambdas, so a
 * backend's own dependencies, such as the process table or the host scope authority, are resolved
 * from the container only when that backend is first requested.
 */
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Diagnostics;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Extensions;
using Taldenix.Agent.Host.Core.Headless;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Theming;
using Taldenix.Agent.Host.Core.Updates;
using Taldenix.Agent.Host.Desktop;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Host.Infrastructure.Plugins;
using Taldenix.Agent.Host.Platform;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>
/// The macOS desktop platform is the composition root that wires the cross-platform host to macOS backends.
/// It builds on the pure-macOS backends gathered by the shared <see cref="PlatformComposition"/>.
/// The inner ring only ever sees the abstractions registered here.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacOsDesktopPlatform(string executableDirectory) : IDesktopPlatform
{
    /// <summary>
    /// The macOS defaults: the temporary directory and the list of tool configuration paths.
    /// </summary>
    internal static PlatformDefaults Defaults { get; } = new(
        "/tmp",
        [
            "~/.agents", "~/.gitconfig", "~/.config/git", "~/.ssh", "~/.nuget", "~/.dotnet", "~/.config/gh", "~/Library/Caches/Taldenix/ggml-natives",
        ]);

    /// <summary>
    /// Holds the constructor's directory so that Helper can combine it with the helper's file name
    /// each time it is read.
    /// </summary>
    private string executableFolder = executableDirectory;

    /// <inheritdoc />
    public IAppLayout Layout { get; } = new BundleAppLayout(executableDirectory);

    /// <inheritdoc />
    public ISessionStoreLocks SessionStoreLocks { get; } = PlatformComposition.CreateSessionStoreLocks();

    /// <summary>The helper executable beside the host's own executable.</summary>
    private string Helper => Path.Combine(executableFolder, "Taldenix.Agent.Host.Helper");

    /// <inheritdoc />
    public void PrepareProcess() => PlatformComposition.InstallProcessBackends();

    /// <inheritdoc />
    public void AddServices(IServiceCollection services, PlatformPaths paths)
    {
        // Both arguments are checked before anything is added, so a null argument leaves the
        // collection untouched.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(paths);

        // Defaults is static, so every container built through any instance of this platform
        // receives the same PlatformDefaults object.
        services.AddSingleton(Defaults);
        services.AddSingleton<IFileMetadata>(_ => PlatformComposition.CreateFileMetadata());
        services.AddSingleton<IFileTrash, MacFileTrash>();
        // The object registered here is the one the SessionStoreLocks property returns, so code
        // that reads the property and code that resolves the service from the container share one
        // lock set.
        services.AddSingleton(SessionStoreLocks);
        services.AddSingleton<IWindowVisibility, MacWindowVisibility>();
        services.AddSingleton<IImmediateExit, MacImmediateExit>();
        services.AddSingleton<DriverPrerequisites>(_ => PlatformComposition.CreateDriverPrerequisites());
        services.AddSingleton<INativeImageInspector, MacOsNativeImageInspector>();
        services.AddSingleton<IAttachmentPreviewEncoder, MacOsAttachmentPreviewEncoder>();
        services.AddSingleton<IOperatingSystemDescription, MacOsOperatingSystemDescription>();
        services.AddSingleton<IProcessTable>(_ => PlatformComposition.CreateProcessTable());
        services.AddSingleton<ILoginShellPathDiscovery, PosixLoginShellPathDiscovery>();
        // The shell gets a note on the two ways of calling open: the bare name resolves first to
        // the host's own open on PATH and leaves the application in the background, while the full
        // path brings it forward.
        services.AddSingleton<ICommandShell>(new PosixBashShell(
            "Taldenix puts its own open first on PATH, so open hands its item to the application without bringing that application to the front and Taldenix keeps the screen; /usr/bin/open by its full path brings it forward."));
        services.AddSingleton<ITerminalShell>(new PosixTerminalShell("/bin/zsh"));
        services.AddSingleton<ISystemNotificationTransport, MacOsSystemNotifications>();
        services.AddSingleton<IDockBadge>(_ => new MacDockBadge(Log.Logger));
        services.AddSingleton<ICommandSandboxProvider>(provider =>
        {
            IProcessTable processTable = provider.GetRequiredService<IProcessTable>();
            // The last two delegates look up HostScopeAuthority only when they are invoked, not
            // when the provider is built, and AgentReadScope is passed as an unbound
            // GetRequiredService method group, which defers its resolution further still, to
            // inside DataStoreDenials.
            return new MacOsSandboxExecProvider(
                processTable,
                Helper,
                new PosixAskpass(PosixAskpass.Requests(provider), Helper, PosixAskpass.ChannelsDirectory(provider), null),
                64,
                provider.GetRequiredService<ProcessPathEnvironment>(),
                (target, token) => SandboxedProcessStarter.ScopeTemporaryDirectories(provider.GetRequiredService<HostScopeAuthority>())(target, token),
                token => SandboxedProcessStarter.DataStoreDenials(provider.GetRequiredService<HostScopeAuthority>(), provider.GetRequiredService<AgentReadScope>)(token));
        });

        // One browser instance serves both external opening and the SDK's browser.
        services.AddSingleton<MacExternalBrowser>();
        // Forwarding both interfaces through GetRequiredService of MacExternalBrowser is what
        // makes them share one object; registering MacExternalBrowser separately under each
        // interface would build two.
        services.AddSingleton<IExternalBrowser>(provider => provider.GetRequiredService<MacExternalBrowser>());
        services.AddSingleton<IExternalOpen>(provider => provider.GetRequiredService<MacExternalBrowser>());
        services.AddSingleton<IFolderReveal, MacFolderReveal>();
        // Unlike the dock badge and the hang sampler, which take the static Log.Logger, the
        // foreground keeper receives its ILogger from the container, alongside the
        // AgentRunForeground it tracks.
        services.AddSingleton<IForegroundKeeper>(provider => new MacForegroundKeeper(
            provider.GetRequiredService<AgentRunForeground>(),
            provider.GetRequiredService<ILogger>()));
        services.AddSingleton<IIdleSleepActivity, MacIdleSleepActivity>();
        services.AddSingleton<IAppMenu, MacMenu>();
        services.AddSingleton<IAppMenuPresence>(new AppMenuPresence(true));
        services.AddSingleton<IFontFallbacks, MacOsFontFallbacks>();
        services.AddSingleton<IPythonSearch, MacOsPythonSearch>();
        // Apple's diagnostic reports folder in the user's library.
        services.AddSingleton<ICrashReports>(new MacOsCrashReports(Path.Combine(paths.HomeDirectory, "Library", "Logs", "DiagnosticReports")));
        services.AddSingleton<INativeHangSampler>(new MacNativeHangSampler(Log.Logger));

        // Headless runs log the dialogue instead of showing one that nobody can answer.
        services.AddSingleton<INativeShellDialog>(provider => provider.GetService<HeadlessPresentation>() is not null
            ? new LoggedShellDialog(Log.Logger)
            : new MacNativeShellDialog());

        // Relaunching goes through the helper. It restarts the bundle when this process runs from one with the
        // account home, and otherwise restarts the executable with its arguments.
        services.AddSingleton<IApplicationRelauncher>(_ => new HelperApplicationRelauncher(
            Environment.ProcessId,
            MacRelaunchTarget.Resolve(Environment.ProcessPath ?? throw new InvalidOperationException("The process path is unknown."), Environment.GetCommandLineArgs(), MacRelaunchTarget.RunsWithAccountHome()),
            Helper));
        // The record store takes its folder from AppPaths.HostUpgradesDirectory when it is first
        // resolved, not from the paths argument.
        services.AddSingleton<IHostUpgradeRecordStore>(_ => new HostUpgradeRecordFiles(AppPaths.HostUpgradesDirectory));
        // TryQuit is bound as a method group on the ShellRestart resolved at this point, so the
        // upgrade can ask the shell to quit through a delegate, and it shares the same helper
        // executable as the relauncher.
        services.AddSingleton<IHostUpgradePlatform>(provider => new MacHostUpgrade(
            provider.GetRequiredService<ShellRestart>().TryQuit,
            Helper,
            Log.Logger));
    }
}
