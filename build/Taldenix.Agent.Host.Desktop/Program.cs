/*
 * Starts the desktop host. It first validates an optional isolated test profile and handles
 * one-shot control commands, then builds the global logger and the dependency-injection container,
 * and runs the Avalonia application. DesktopApplication creates the main window and calls Start,
 * which wires the window, watchdog, menu, stop signals and a shutdown gate to the services, then
 * begins ApplicationLifetime.PrepareAsync. The shutdown gate's callback disposes everything in
 * order and shuts the Avalonia lifetime down. A flag for abandoned plugin generations flows back
 * through Run, and Main uses it to force the process exit.
 */
using System.Collections.Immutable;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Diagnostics;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Engines;
using Taldenix.Agent.Host.Core.Extensions;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Headless;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Links;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Host.Core.Security;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Core.Theming;
using Taldenix.Agent.Host.Core.Updates;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Host.Infrastructure.Plugins;
using Taldenix.Agent.Host.Infrastructure.Settings;
using Taldenix.Agent.Host.Platform;
using Taldenix.Agent.Host.Ui;
using Taldenix.Agent.Host.Ui.Components.Shell;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using SecureStore;
using Serilog;
using Serilog.Core;
using Serilog.Extensions.Logging;
using Serilog.Sinks.SystemConsole.Themes;

namespace Taldenix.Agent.Host.Desktop;

internal static class Program
{
    /// <summary>
    /// Setting this variable switches the process into an isolated test run. Its value must be an
    /// existing absolute directory that is also the effective user home; anything else makes Run
    /// print the error and exit with code 1.
    /// </summary>
    private const string TestProfileHomeVariable = "TALDENIX_TEST_PROFILE_HOME";

    /// <summary>
    /// Read in OnFrameworkInitializationCompleted. A non-empty value is matched,
    /// case-insensitively, against screen display names by PlaceOn.
    /// </summary>
    internal const string WindowDisplayVariable = "TALDENIX_WINDOW_DISPLAY";

    /// <summary>
    /// Looked up in the parent directory of the bundled plugin root by ResolveBundledFeatures, not
    /// inside the root itself.
    /// </summary>
    private const string BundledFeaturesFile = "bundled-features.json";

    /// <summary>
    /// Keeps the SIGTERM and SIGINT registrations made in Start referenced for the rest of the
    /// process, so their handlers stay installed. Nothing here disposes them.
    /// </summary>
    private static readonly List<PosixSignalRegistration> StopSignals = [];

    /// <summary>
    /// The single-threaded apartment is what Windows COM-based UI services, such as clipboard and
    /// drag-and-drop, expect on the thread that runs the UI loop.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Run returns true only when shutdown recorded abandoned plugin generations.
        // Environment.Exit then ends the process with the exit code already set, without waiting
        // for foreground threads still alive. When Run returns false, Main simply returns.
        if (Run(args)) Environment.Exit(Environment.ExitCode);
    }

    /// <summary>
    /// Returns false after a test-profile error (exit code 1) or a control command, and otherwise
    /// returns the abandoned-plugins flag written by the shutdown callback in Start.
    /// </summary>
    private static bool Run(string[] args)
    {
        string? testSettingsHome;
        // The profile is checked before any logger or service exists, so an invalid profile stops
        // the process without touching the normal log directory or settings.
        try { testSettingsHome = ReadTestProfileSettingsHome(); }
        catch (InvalidOperationException error)
        {
            Console.Error.WriteLine(error.Message);
            Environment.ExitCode = 1;
            return false;
        }
        // Exactly one argument, matched ordinally against the known control commands, makes this
        // process a short-lived client. It uses SettingsLocations.UserHome rather than a test
        // home, sets the exit code from the command's result, and never starts the UI.
        if (args.Length == 1 && HeadlessControl.Commands.Contains(args[0], StringComparer.Ordinal))
        {
            // An external control command stops the live host through the shared sentinel.
            Environment.ExitCode = HeadlessControl.RunCommandAsync(args[0], SettingsLocations.UserHome, Console.Out).GetAwaiter().GetResult();
            return false;
        }

        // Logging must start before the storage service tree exists: the storage settings
        // themselves may be invalid, and that invalidity must be diagnosable.
        LoggingLevelSwitch levelSwitch = new();
        // The same instance is handed to the logger here and registered as a singleton below, so
        // services that change the diagnostic level act on the logger that is already running.
        ApplicationDiagnosticLevel diagnosticLevel = new();
        // One identifier per process. It goes to the logger, to the run diagnostics and, through
        // Start, to the watchdog's hang evidence, so every record of this run can be matched.
        Guid runId = Guid.NewGuid();
        string logDirectory = AppPaths.LogDirectory;
        // Shared between the logger sink and the container, through the registration below, so
        // plugin log output captured before the services exist stays visible to them.
        PluginLogBuffer pluginBuffer = new();
        // Must run before ConfigureServices: that method registers whatever Log.Logger holds at
        // registration time, and WorkStops and HostUpgradeCoordinator read the static logger
        // directly.
        Log.Logger = ApplicationRunDiagnostics.CreateLogger(logDirectory, runId, levelSwitch, diagnosticLevel, pluginBuffer);

        // Paths and the platform capabilities resolve from the displaced executable's own
        // directory, matching where distribution places the application next to its platform.
        PlatformPaths platformPaths = ResolvePlatformPaths();
        // Both the platform and the crash-report channel are built before the main container
        // exists. The same platform instance is passed into ConfigureServices, so only one is
        // created.
        IDesktopPlatform platform = PlatformComposition.CreateDesktopPlatform(platformPaths.ExecutableDirectory);
        using ApplicationRunDiagnostics run = new(logDirectory, runId, Log.Logger, CrashReports(platform, platformPaths));
        // Written from the shutdown callback through a delegate and read after the main loop
        // returns. Volatile access keeps the write visible across threads.
        bool abandonedPlugins = false;
        try
        {
            // Executable-placed native libraries (libsqlite3 from NuGet SQLitePCLRaw.native_e_sqlite3, and
            // the bundled capabilities' libraries) must resolve without depending on a native loader's
            // placement rules. Platform-specific and scoped to the executable alone, so plugins and
            // extensions cannot inherit it through the process environment.
            platform.PrepareProcess();

            ServiceCollection services = new();
            // The flag may appear anywhere in the arguments. The environment variable makes the
            // mode visible to code that reads the process environment, including child processes
            // that inherit it.
            bool headless = args.Contains("--headless", StringComparer.Ordinal);
            if (headless) Environment.SetEnvironmentVariable("TALDENIX_HEADLESS", "1");
            // These pre-built instances are registered before ConfigureServices. Its
            // TryAddSingleton calls for the same types then add nothing, so the logger and the
            // container share these objects.
            services.AddSingleton(levelSwitch);
            services.AddSingleton(diagnosticLevel);
            services.AddSingleton(pluginBuffer);
            services.AddSingleton<IApplicationRunRecords>(run);
            // A non-null test home both redirects the settings and marks the run as isolated,
            // which puts credentials into the file-based store instead of the platform keystore.
            ConfigureServices(services, settingsHome: testSettingsHome, platform: platform, paths: platformPaths, headless: headless, isolatedTestRun: testSettingsHome != null);
            ServiceProvider provider = services.BuildServiceProvider();
            // Resolving the credential store here runs the HeadlessCredentials.Create factory at
            // startup, so a failure in an isolated run surfaces before the UI starts.
            if (testSettingsHome != null) provider.GetRequiredService<ICredentialStore>();

            // DesktopApplication calls this lambda once Avalonia has finished framework
            // initialization. The callback given to Start is the only writer of abandonedPlugins.
            AppBuilder builder = AppBuilder.Configure(() => new DesktopApplication(start: window => Start(window, provider, run, logDirectory, runId, abandoned => Volatile.Write(ref abandonedPlugins, abandoned), headless)));
            // Headless runs use Avalonia's headless platform with headless drawing; all other runs
            // detect the windowing platform. Both use the classic desktop lifetime below.
            builder = headless
                ? builder.UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true })
                : builder.UsePlatformDetect();
            // StartWithClassicDesktopLifetime blocks until the lifetime shuts down. With
            // OnExplicitShutdown, closing the window does not end the loop; only the
            // lifetime.Shutdown call in the shutdown callback does.
            builder
                .With(new MacOSPlatformOptions { DisableDefaultApplicationMenuItems = true })
                .With(FontOptions(provider.GetRequiredService<IFontFallbacks>()))
                .LogToTrace(Avalonia.Logging.LogEventLevel.Warning)
                .AfterSetup(_ => AvaloniaLayoutLog.Install(Log.Logger))
                .StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
            // Reaching this point means the lifetime has shut down, normally from the shutdown
            // gate's callback, which also set the abandoned flag.
            Log.Information("The application main loop returned; the process exits");
            return Volatile.Read(ref abandonedPlugins);
        }
        catch (Exception fatal)
        {
            // Only the exception's shape is logged. The rethrow keeps the failure visible to the
            // runtime, and the finally block still closes the diagnostics and flushes the logger.
            Log.Fatal("Desktop host failed: {Shape}", ExceptionLogText.Shape(fatal));
            throw;
        }
        finally
        {
            // The run diagnostics were built over the global logger, so they are disposed before
            // CloseAndFlush closes that logger.
            run.Dispose();
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Folder lookups use DoNotVerify, so they return paths even for directories that do not exist
    /// yet. A valid home gets the fixed ".agent-ds" subdirectory appended to become the settings
    /// home.
    /// </summary>
    private static string? ReadTestProfileSettingsHome()
    {
        string? home = ValidateTestProfileHome(
            Environment.GetEnvironmentVariable(TestProfileHomeVariable),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify));
        return home == null ? null : Path.Combine(home, ".agent-ds");
    }

    /// <summary>
    /// Returns null when no home is declared, and otherwise the normalized home. It throws
    /// InvalidOperationException unless the home exists, equals the effective user home, and
    /// strictly contains both application-data directories. Example: home /tmp/p, effective home
    /// /tmp/p, local data /tmp/p/.local/share passes; application data /home/u/.config gives the
    /// relative path ../../home/u/.config and fails.
    /// </summary>
    internal static string? ValidateTestProfileHome(string? declaredHome, string effectiveHome, string localApplicationDataDirectory, string applicationDataDirectory)
    {
        // An unset variable means a normal run. A variable set to an empty or blank string is not
        // treated as unset and fails validation below.
        if (declaredHome == null) return null;
        string home;
        try
        {
            if (string.IsNullOrWhiteSpace(declaredHome) || !Path.IsPathFullyQualified(declaredHome)) throw new InvalidOperationException("The isolated test profile home is invalid.");
            // The trailing separator is trimmed so that /tmp/p/ and /tmp/p compare equal with the
            // effective home below.
            home = Path.TrimEndingDirectorySeparator(Path.GetFullPath(declaredHome));
            if (!Directory.Exists(home)) throw new InvalidOperationException("The isolated test profile home is invalid.");
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new InvalidOperationException("The isolated test profile home is invalid.", error);
        }

        // Strict containment. The relative path from the home must not be rooted (as on another
        // drive), must not be empty, "." or "..", and must not start with "../". A directory equal
        // to the home itself gives "." and is rejected.
        bool Contains(string directory) => !string.IsNullOrWhiteSpace(directory) && Path.IsPathFullyQualified(directory) &&
            Path.GetRelativePath(home, Path.GetFullPath(directory)) is string relative && !Path.IsPathRooted(relative) && relative is not "" and not "." and not ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        try
        {
            // The comparison is ordinal, so a home that differs only in letter case counts as a
            // different directory.
            if (!Path.IsPathFullyQualified(effectiveHome) || !string.Equals(home, Path.TrimEndingDirectorySeparator(Path.GetFullPath(effectiveHome)), StringComparison.Ordinal) || !Contains(localApplicationDataDirectory) || !Contains(applicationDataDirectory))
                throw new InvalidOperationException("The isolated test profile does not own the effective home and application-data directories.");
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new InvalidOperationException("The isolated test profile does not own the effective home and application-data directories.", error);
        }
        return home;
    }

    /// <summary>
    /// Fallback families keep the order in which IFontFallbacks lists them.
    /// </summary>
    internal static FontManagerOptions FontOptions(IFontFallbacks fallbacks) => new()
    {
        FontFallbacks = fallbacks.Families.Select(name => new FontFallback { FontFamily = new FontFamily(name) }).ToList().AsReadOnly()
    };

    /// <summary>Centers the window on the display whose name contains the given text.</summary>
    private static void PlaceOn(Window window, string display)
    {
        // Screens with no display name are skipped. The first screen whose name contains the text
        // wins; when none matches, the window keeps its default placement.
        Avalonia.Platform.Screen? screen = window.Screens.All.FirstOrDefault(screen => screen.DisplayName?.Contains(display, StringComparison.OrdinalIgnoreCase) == true);
        if (screen == null) return;
        PixelRect area = screen.WorkingArea;
        // Bounds are in device-independent units and the working area is in pixels, so the size is
        // scaled first. Example: 1440×900 at scaling 2 gives 2880×1800; in a 3840×2160 area at the
        // origin the window lands at (480, 180).
        int width = (int)(window.Bounds.Width * screen.Scaling);
        int height = (int)(window.Bounds.Height * screen.Scaling);
        // Math.Max keeps a window larger than the working area pinned to the area's top-left
        // corner instead of shifting it off-screen.
        window.Position = new PixelPoint(area.X + Math.Max(0, (area.Width - width) / 2), area.Y + Math.Max(0, (area.Height - height) / 2));
    }

    /// <summary>
    /// Runs on the UI thread before the window is shown. The order of steps matters: the startup
    /// gate and targets are in place before sessions publish, and the quit path is fully wired
    /// before signals, the menu or preparation can trigger it.
    /// </summary>
    private static void Start(Window window, ServiceProvider services, ApplicationRunDiagnostics run, string logDirectory, Guid runId, Action<bool> abandonedPlugins, bool headless)
    {
        // Installed first, so the watchdog created later reads the UI work currently running on
        // the dispatcher through recorder.Current.
        UiWorkRecorder recorder = UiWorkRecorder.Install(Dispatcher.UIThread);
        IAppLayout layout = services.GetRequiredService<IAppLayout>();
        window.Icon = new WindowIcon(layout.WindowIcon);
        // The window frame comes from the native platform in every case;
        // the only question is whether prior-session geometry is restored into it.
        services.GetRequiredService<DesktopWindowState>().Attach(window);
        ApplicationLifetime application = services.GetRequiredService<ApplicationLifetime>();
        IAppMenu menu = services.GetRequiredService<IAppMenu>();
        ShellContext shell = services.GetRequiredService<ShellContext>();
        // Targets are installed before Sessions publishes its first snapshot; the startup gate
        // keeps that burst inside the launching window.
        services.GetRequiredService<CompositionTargets>().Install();
        // The modal layer lives in the shell's own overlay layer.
        ModalLayer modals = services.GetRequiredService<ModalLayer>();
        modals.Attach(window);
        // The remembered window size is enforced from the server side too: plain Avalonia
        // x11 freezes the passed size for a tile/manager about a second after surface
        // configuration (its DelayedResize releases the origin, never the dimensions), so a
        // frozen-small remembered size stuck until the user typed a numeric one by hand.
        services.GetRequiredService<ShellWindowPlacement>().Attach(window);
        AppearanceResources appearanceResources = services.GetRequiredService<AppearanceResources>();
        // Started without awaiting. The shutdown callback disposes it before the application
        // lifetime goes down.
        appearanceResources.StartAsync(Application.Current!);
        IClipboardService clipboard = services.GetRequiredService<IClipboardService>();
        IForegroundKeeper foreground = services.GetRequiredService<IForegroundKeeper>();
        foreground.Start();
        AgentWorkIdleSleep idleSleep = services.GetRequiredService<AgentWorkIdleSleep>();
        idleSleep.StartAsync();
        // ShellView is not built here; the factory defers its construction to the StartupGate.
        window.Content = new StartupGate(shell, () => new ShellView(shell));

        // Stores the shell context on the window through ShellContext.ContextProperty, where code
        // holding the window can read it back.
        window.SetValue(ShellContext.ContextProperty, shell);
        // Title changes are marshalled onto the UI thread before they are assigned to
        // window.Title.
        DesktopSessionTitle title = new(services.GetRequiredService<ISessionsView>(), action => Dispatcher.UIThread.InvokeAsync(action).GetTask(), value => window.Title = value, Log.Logger);
        PluginShellPresenter shellItems = new(services.GetRequiredService<PluginShellItems>(), menu, window.Icon);
        // Shared by the shutdown gate's fallback, which calls it without relaunch, and by the
        // watchdog's HangExit, so both paths end the process through the same run records.
        ForcedExit forcedExit = new(run, services.GetRequiredService<IApplicationRelauncher>(), Log.Logger, services.GetRequiredService<IImmediateExit>());
        ShellRecoveryNotices shellRecoveryNotices = services.GetRequiredService<ShellRecoveryNotices>();
        // The upgrade record is read and consumed before the composition window paints.
        HostRollbackNotice rollbacks = services.GetRequiredService<HostRollbackNotice>();
        Taldenix.Agent.Sdk.ToastNotification? serializedExitNotice = run.PreviousRunNotice;
        HangEvidenceRetention hangRetention = new(logDirectory, Log.Logger);
        // Evidence of the previous run's hang is protected from pruning until its notice is
        // actually shown, and is released only then.
        if (serializedExitNotice is not null)
        {
            hangRetention.Protect(run.PreviousRunEvidence);
            shellRecoveryNotices.SetPreviousRunNotice(serializedExitNotice);
            shellRecoveryNotices.PreviousRunNoticeShown += hangRetention.Release;
        }
        // ReadUnshown returns null when no rollback is pending. Once the notice is displayed,
        // MarkShown records the upgrade ID, so the same rollback is announced only once.
        HostRollback? rollback = rollbacks.ReadUnshown();
        if (rollback is not null)
        {
            shellRecoveryNotices.SetRollbackNotice(new Taldenix.Agent.Sdk.ToastNotification("The host install was rolled back", HostRollbackNotice.Body(rollback), ToastLevel.Warning));
            shellRecoveryNotices.RollbackNoticeShown += () => rollbacks.MarkShown(rollback.UpgradeId);
        }
        // Pruning runs after Protect, so the evidence referenced by a pending previous-run notice
        // survives it.
        hangRetention.Prune();
        UiWatchdog watchdog = CreateWatchdog(services, recorder, forcedExit, logDirectory, runId, hangRetention);
        ShellRestart restart = services.GetRequiredService<ShellRestart>();
        IApplicationRelauncher relauncher = services.GetRequiredService<IApplicationRelauncher>();
        // The multi-phase composition exit: a quit request stops accepting new agent work up front,
        // serializes the open prompts at once, and parks the close until the work has stopped.
        // It is declared before the close gate that consults it.
        ShutdownGate? shutdown = null;
        // Cancelled first during shutdown. Its token ends the headless control channel served
        // below.
        CancellationTokenSource controlStop = new();
        // The callback's order is: stop control and the watchdog, dispose the UI helpers, then the
        // application lifetime, then the whole container. After that it disposes the watchdog,
        // records abandoned generations, schedules any relaunch, and finally shuts the Avalonia
        // lifetime down on the UI thread.
        shutdown = new ShutdownGate(async () =>
        {
            await controlStop.CancelAsync().ConfigureAwait(false);
            watchdog.Stop();
            try
            {
                await title.DisposeAsync().ConfigureAwait(false);
                await shellItems.DisposeAsync().ConfigureAwait(false);
                await appearanceResources.DisposeAsync().ConfigureAwait(false);
                // LiveDiagnostics.RunAsync labels each disposal phase, so a slow or failing phase
                // shows up under its own name in the log.
                await LiveDiagnostics.RunAsync(Log.Logger, "Host.ApplicationShutdown", () => application.DisposeAsync().AsTask()).ConfigureAwait(false);
                await LiveDiagnostics.RunAsync(Log.Logger, "Host.ServicesDispose", () => services.DisposeAsync().AsTask()).ConfigureAwait(false);
                watchdog.Dispose();
                // Read after the application lifetime and container are disposed. At that point
                // the list holds the plugin generations that did not unload.
                IReadOnlyList<AbandonedPluginGeneration> abandoned = application.AbandonedPlugins;
                run.Complete(abandoned);
                Log.Information("Agent-DS orderly shutdown complete");
                string? relaunchReason = restart.RelaunchReason;
                // A relaunch is scheduled only after everything is disposed. Expected failures are
                // logged and shutdown continues; other exception types propagate to the outer
                // catch.
                if (relaunchReason != null) try { relauncher.ScheduleRelaunch(relaunchReason); } catch (Exception error) when (error is PlatformNotSupportedException or InvalidOperationException or IOException or System.ComponentModel.Win32Exception) { Log.Error(error, "The application could not schedule its relaunch ({Reason}); start it again by hand", relaunchReason); }
                // All captured state is disposed: the window's close is allowed to proceed,
                // and the application lifetime is shut down explicitly.
                shutdown.AllowClose();
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Set on the UI thread before the lifetime shuts down, so Run reads the final
                    // value once StartWithClassicDesktopLifetime returns.
                    abandonedPlugins(abandoned.Count > 0);
                    IClassicDesktopStyleApplicationLifetime lifetime = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
                    Log.Information("Shutting down the application lifetime with {WindowCount} windows open", lifetime.Windows.Count);
                    // Passes along any exit code set earlier, such as 1 from a failed headless
                    // startup.
                    lifetime.Shutdown(Environment.ExitCode);
                    Log.Information("The application lifetime shut down with {WindowCount} windows open", lifetime.Windows.Count);
                });
            }
            catch (Exception error)
            {
                Log.Error(error, "Taldenix could not finish orderly application shutdown");
                throw;
            }
        }, services.GetRequiredService<INativeShellDialog>(), reason => forcedExit.Exit(reason, false), Log.Logger);
        // The first quit goes through QuitRequest, which stops agent work through WorkStops before
        // asking the gate to close.
        QuitRequest quit = new(() => shutdown.RequestClose(), services.GetRequiredService<WorkStops>(), Log.Logger);
        // Example: a first menu quit calls quit.Request. Once the gate reports IsClosing, a
        // repeated quit goes straight to shutdown.RequestClose instead of starting a second work
        // stop.
        Func<bool> requestQuit = () => shutdown.IsClosing ? shutdown.RequestClose() : quit.Request();
        // A local client restart stops and relaunches the composition without a session-scope work
        // allowance, so the in-process quit stops live agent work under the application wind-down
        // allowance before the host process replaces itself.
        restart.ConnectQuit(requestQuit, () => shutdown.IsClosing);
        // A stop signal enters the same graceful composition close a window close request uses,
        // including the agent-work stop, through the same dispatcher-thread callback.
        foreach (PosixSignal signal in new[] { PosixSignal.SIGTERM, PosixSignal.SIGINT })
            StopSignals.Add(PosixSignalRegistration.Create(signal, context =>
            {
                // Cancelling suppresses the runtime's default termination, so the process stays
                // alive for the orderly close. The handler runs off the UI thread, so the quit is
                // posted to the dispatcher.
                context.Cancel = true;
                Log.Information("Stop signal {Signal} received; the application closes in order", context.Signal);
                Dispatcher.UIThread.Post(() => requestQuit());
            }));

        // The shell reports its own activation: window-manager idle hints cannot reach the
        // application service.
        ApplicationFocus focus = services.GetRequiredService<ApplicationFocus>();
        window.Activated += (_, _) => focus.Report(true);
        window.Deactivated += (_, _) => focus.Report(false);

        // The application menu is native on every platform; its sections and dispatch live
        // in the application menu definition.
        OverlayState overlays = services.GetRequiredService<OverlayState>();
        // The arguments are: show About, open the Settings overlay, two quit entry points that
        // both use requestQuit, and a query that reports whether the gate already allows the
        // close.
        AppMenuHandlers menuHandlers = new(() => { _ = AboutDialog.ShowAsync(modals, shell); }, () => overlays.Show(OverlaySheet.Settings), () => requestQuit(), requestQuit, () => shutdown.IsCloseAllowed);
        menu.Install(window, AppMenuDefinition.Sections, menuHandlers);
        shellItems.StartAsync();
        title.Start();
        watchdog.Start();
        // PrepareAsync starts without being awaited before the window shows. The
        // ApplicationLifetime was built in ConfigureServices with InitializeHostAsync as its
        // initialization delegate.
        Task prepared = application.PrepareAsync();

        // Headless runs serve the control channel once preparation finishes, and close
        // with a nonzero exit code when startup fails.
        if (headless)
        {
            _ = Task.Run(async () =>
            {
                // The control channel is served only after preparation finishes, and it stops when
                // controlStop is cancelled at shutdown.
                await prepared.ConfigureAwait(false);
                await HeadlessControl.ServeAsync(services.GetRequiredService<BrokerAccount>(), services.GetRequiredService<SettingsLocations>().HomeDirectory, controlStop.Token).ConfigureAwait(false);
            });
            // Interlocked.Exchange ensures the failure path runs once, even if the change callback
            // and the direct check below both observe the same failure.
            int startupFailed = 0;
            _ = Task.Run(async () =>
            {
                // Subscribing before the direct check means a failure that happened before the
                // subscription is still seen, and one that happens later arrives through the
                // callback.
                await application.SubscribeChangesAsync(WatchAsync).ConfigureAwait(false);
                await WatchAsync(CancellationToken.None).ConfigureAwait(false);

                async ValueTask WatchAsync(CancellationToken cancellationToken)
                {
                    ApplicationState state = await application.GetStateAsync(cancellationToken).ConfigureAwait(false);
                    // Only a failure seen before the application is ready, and not while it is
                    // already closing, counts as a startup failure.
                    if (state.Failure is null || state.IsReady || state.IsClosing || Interlocked.Exchange(ref startupFailed, 1) != 0) return;
                    Log.Error("Headless startup failed, so the application closes with exit code 1: {Failure}", state.Failure);
                    Environment.ExitCode = 1;
                    Dispatcher.UIThread.Post(() => requestQuit());
                }
            });
        }
        window.Show();
    }

    /// <summary>
    /// Builds the UI watchdog from the dispatcher probe, the recorder's current work, plugin
    /// attribution and the activity census. The retention object is shared with Start, so evidence
    /// the watchdog writes follows the same protect and prune rules.
    /// </summary>
    private static UiWatchdog CreateWatchdog(IServiceProvider services, UiWorkRecorder recorder, ForcedExit forcedExit, string logDirectory, Guid runId, HangEvidenceRetention retention)
    {
        PluginWorkAttribution attribution = services.GetRequiredService<PluginWorkAttribution>();
        HostActivityCensus census = services.GetRequiredService<HostActivityCensus>();
        INotifier notifier = services.GetRequiredService<INotifier>();
        IWindowVisibility visibility = services.GetRequiredService<IWindowVisibility>();
        // Window conditions combine focus, window state and visibility, so the watchdog can judge
        // a stall against what the window is showing.
        DesktopWindowConditions conditions = new(services.GetRequiredService<ApplicationFocus>(), services.GetRequiredService<IWindowState>(), visibility);
        return new UiWatchdog(
            new DispatcherUiThreadProbe(),
            () => recorder.Current,
            attribution.Attribute,
            census.PollAsync,
            services.GetRequiredService<WorkStops>(),
            services.GetRequiredService<INativeShellDialog>(),
            body => notifier.NotifyAsync(new SystemNotification("Taldenix", body)),
            new HangEvidence(logDirectory, runId, Log.Logger, retention, services.GetRequiredService<INativeHangSampler>()),
            new HangExit(forcedExit, attribution),
            services.GetRequiredService<INativeModals>(),
            visibility,
            conditions);
    }

    /// <summary>
    /// Initializes the host's bundled services against candidates already resolved,
    /// validated, and immutably bound.
    /// </summary>
    private static async Task InitializeHostAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        // Initialization order: the upgrade coordinator attaches to the lifetime first, then vault
        // startup and the plugin encryption watch run, and then settings, the process path, event
        // logging, permissions, prompts and drivers follow.
        await services.GetRequiredService<HostUpgradeCoordinator>().AttachAsync(services.GetRequiredService<ApplicationLifetime>(), cancellationToken).ConfigureAwait(false);
        await services.GetRequiredService<VaultStartup>().RunAsync(cancellationToken).ConfigureAwait(false);
        await services.GetRequiredService<PluginEncryptionCoordinator>().WatchCatalogAsync(services.GetRequiredService<PluginManagerRunState>(), cancellationToken).ConfigureAwait(false);
        // Started without awaiting. HostProcessPath below is built over this same
        // ProcessPathEnvironment instance and is given HostProcessPath.StartupWait when applied.
        _ = services.GetRequiredService<ProcessPathEnvironment>().InitializeAsync(cancellationToken);
        await services.GetRequiredService<CoreSettings>().InitializeAsync(cancellationToken).ConfigureAwait(false);
        await services.GetRequiredService<HostProcessPath>().ApplyAsync(HostProcessPath.StartupWait, cancellationToken).ConfigureAwait(false);
        await services.GetRequiredService<PluginEventLogging>().StartAsync(cancellationToken).ConfigureAwait(false);
        await services.GetRequiredService<PersonalPermissionRules>().InitializeAsync(cancellationToken).ConfigureAwait(false);
        await services.GetRequiredService<PromptNotifications>().StartAsync(cancellationToken).ConfigureAwait(false);
        await services.GetRequiredService<DriverStore>().InitializeAsync(cancellationToken).ConfigureAwait(false);
        // The dock badge is a start-time host wiring: it tracks the unread total
        // broadcast by the navigation authority projection and ends with that projection's lifetime.
        // Bound before the first render so session-load increments are counted.
        await BindDockBadgeAsync(services.GetRequiredService<ISessionsView>(), services.GetRequiredService<IDockBadge>(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Subscribes first and then shows the current count, so the badge is right even if no change
    /// ever arrives. Example: with 3 unread sessions at startup, the badge shows 3 at once and then
    /// follows each navigation change.
    /// </summary>
    internal static async Task BindDockBadgeAsync(ISessionsView sessions, IDockBadge badge, CancellationToken cancellationToken)
    {
        await sessions.NavigationChanges.SubscribeChangesAsync(_ => { badge.Show(sessions.Navigation.UnreadCount); return ValueTask.CompletedTask; }, cancellationToken).ConfigureAwait(false);
        badge.Show(sessions.Navigation.UnreadCount);
    }

    /// <summary>
    /// Data directory, the application's base directory, which holds the executable and its native
    /// libraries, and the user profile.
    /// </summary>
    internal static PlatformPaths ResolvePlatformPaths() => new(AppPaths.DataDirectory, AppContext.BaseDirectory, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    /// <summary>
    /// Opens a crash-report channel for the pre-window logger without retaining a service
    /// container.
    /// </summary>
    internal static ICrashReports CrashReports(IDesktopPlatform platform, PlatformPaths paths)
    {
        ArgumentNullException.ThrowIfNull(platform);
        ServiceCollection services = new();
        platform.AddServices(services, paths);
        using ServiceProvider provider = services.BuildServiceProvider();
        return provider.GetRequiredService<ICrashReports>();
    }

    /// <summary>
    /// Registers the complete application service tree.
    /// </summary>
    /// <param name="sessionStoreDirectory">
    /// Overrides the session-store location, for tests. Empty means the platform default;
    /// the directory is created when the store opens the file.
    /// </param>
    internal static void ConfigureServices(IServiceCollection services, string? sessionStoreDirectory = null, string? settingsHome = null, IDesktopPlatform? platform = null, PlatformPaths? paths = null, bool headless = false, bool isolatedTestRun = false)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Without its own home, an isolated run would fall back to SettingsLocations.UserHome for
        // settings, credentials and security records.
        if (isolatedTestRun && settingsHome is null) throw new InvalidOperationException("An isolated test run requires its own settings home.");
        paths ??= ResolvePlatformPaths();
        platform ??= PlatformComposition.CreateDesktopPlatform(paths.ExecutableDirectory);
        IAppLayout layout = platform.Layout;
        services.AddSingleton(layout);
        // Platform services are added early. Because a later AddSingleton for the same type wins
        // on resolution, the registrations below take precedence over any platform registration of
        // the same type.
        platform.AddServices(services, paths);
        services.AddSingleton<IPersist>(static _ => new OsUserPersist());
        // Shell pane sizes persist through the durable store.
        services.AddSingleton<ShellPaneSizes>();
        services.AddSingleton<SidebarLayout>();
        services.AddSingleton<BottomDockLayout>();
        services.AddSingleton<LeftDockLayout>();
        services.AddSingleton<RightDockLayout>();
        // XDG state of window geometry and placement memory.
        services.AddSingleton<ShellWindowPlacement>();
        services.AddSingleton<DesktopWindowState>();
        services.AddSingleton<IWindowState>(provider => provider.GetRequiredService<DesktopWindowState>());
        // Headless and isolated test runs keep their credentials beside the settings home
        // instead of the platform keystore.
        if (headless || isolatedTestRun) services.AddSingleton<ICredentialStore>(_ => HeadlessCredentials.Create(settingsHome ?? SettingsLocations.UserHome));
        else services.AddSecureStore(options =>
        {
            options.ServiceName = "com.dortevel.agent";
            options.Label = "Taldenix";
        });
        if (headless) services.AddHeadlessPresentation();
        // Captures Log.Logger as it is at this moment, so the global logger must already be set.
        services.AddSingleton<Serilog.ILogger>(Log.Logger);
        // The ILoggerFactory surface routes through the application Serilog logger.
        services.AddSingleton<ILoggerFactory>(provider => new SerilogLoggerFactory(provider.GetRequiredService<Serilog.ILogger>()));
        services.AddSingleton<PluginPublicationState>();
        services.AddSingleton<CoreServiceContracts>();
        services.AddSingleton<PluginPrivateServices>();
        services.AddSingleton<CoreNavigationFence>();
        services.AddSingleton<CoreDockMounts>();
        services.AddSingleton<PluginViewActivator>();
        services.AddSingleton<CoreServiceRouter>();
        services.AddSingleton<PluginShellState>();
        // The initialization delegate captures the provider and runs InitializeHostAsync against
        // this same container. The plugin management lifecycle and runtime operations are resolved
        // with GetService, so they may be null.
        services.AddSingleton(provider => new ApplicationLifetime(
            provider.GetRequiredService<ICoreSessions>(),
            provider.GetRequiredService<SessionsRelay>(),
            provider.GetRequiredService<PluginShellState>(),
            // Plugin lifecycle registrations resolve lazily; the lifetime never shuts the
            // core owner, so the sibling is optional here.
            provider.GetService<IPluginManagementLifecycle>(),
            provider.GetService<PluginRuntimeOperations>(),
            provider.GetRequiredService<Serilog.ILogger>(),
            cancellationToken => InitializeHostAsync(provider, cancellationToken)));
        services.AddSingleton<PluginSurfaceScopes>();
        PluginDockPlacement.AddPluginDockHosts(services);
        services.AddSingleton<PluginShellItems>();
        services.AddSingleton<IPluginAssemblyLoader, PluginAssemblyLoader>();
        services.AddSingleton<IUICleanup, AvaloniaUICleanup>();
        services.AddSingleton<GenerationUnloadMonitor>();
        // The shell state, menus, toast and window sit above every service and capability: the
        // composition drives what they present, they depend on nothing below them.
        services.AddSingleton(provider => new ShellContext(provider));
        services.AddSingleton<ModalLayer>();
        services.AddSingleton<ShellLinks>();
        // The relaunch deferral: a restart awaiting the last unpersisted
        // draft is this concrete window's lifetime concern, while plugins and headless
        // mode request it through the abstraction.
        services.AddSingleton<ShellRestart>();
        services.AddSingleton<IApplicationRestart>(static provider => provider.GetRequiredService<ShellRestart>());
        services.AddSingleton<AppearanceResources>();
        services.AddSingleton<IMarkdownSurfacePresenter, MarkdownSurfacePresenter>();
        services.AddSingleton<UiTargetCatalog>();
        services.AddSingleton<CompositionTargets>();
        services.AddSingleton<UiTargetResolver>();
        services.AddSingleton<UiStartupLayout>();
        services.AddSingleton<ShellRendererWork>();
        services.AddSingleton<PromptsPanelState>();
        // Plugins reveal the panel without the shell; the reveal reports true only when
        // the regular path ran, so a plugin prompt never waits behind the canvas-relocation gate.
        services.AddSingleton<IPromptsReveal>(provider => new ShellPromptsReveal(
            provider.GetRequiredService<OverlayState>(),
            provider.GetRequiredService<PromptsPanelState>(),
            action => Dispatcher.UIThread.InvokeAsync(action).GetTask()));
        services.AddSingleton<IUiTargetResolver>(provider => provider.GetRequiredService<UiTargetResolver>());
        services.AddSingleton<PluginResponseDispatcher>();
        // The same settingsHome fallback is used for settings, the security record file, the
        // plugin encryption ledger and the headless credentials, so all of them follow one home.
        services.AddSingleton<SettingsLocations>(_ => new SettingsLocations(settingsHome ?? SettingsLocations.UserHome));
        services.AddSingleton<JsonSettingsProvider>();
        services.AddSingleton<ISettingsProvider>(provider => provider.GetRequiredService<JsonSettingsProvider>());
        services.AddSingleton<CoreSettings>();
        services.AddSingleton<DataStoreLocations>();
        services.AddSingleton<ProcessPathEnvironment>();
        services.AddSingleton<HostProcessPath>(provider => new HostProcessPath(provider.GetRequiredService<ProcessPathEnvironment>(), provider.GetRequiredService<Serilog.ILogger>(), bundledToolDirectory: provider.GetRequiredService<IAppLayout>().BundledToolDirectory));
        services.AddSingleton<AgentReadScope>();
        services.AddSingleton<StorageLocations>();
        services.AddSingleton<PersonalPermissionRules>();
        services.AddSingleton<IWebAccess, HttpWebAccess>();
        // The Tools+ switches are device-local: they read the open sessions each decision
        // and persist to the user's local state, never into a project file.
        services.AddSingleton<ToolSourceSwitches>(provider => new ToolSourceSwitches(provider.GetRequiredService<CoreSettings>(), async token =>
        {
            List<Guid> identifiers = [];
            IReadOnlyList<ProjectSnapshot> projects = await provider.GetRequiredService<ICoreSessions>().ListProjectsAsync(true, token).ConfigureAwait(false);
            identifiers.AddRange(projects.Select(project => project.Id));
            return identifiers;
        }, provider.GetRequiredService<Serilog.ILogger>()));
        services.AddSingleton<ToolSourceLogs>();
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<MessageBus>();
        services.AddSingleton<PendingPrompts>();
        // The focus register is the daemon state backing the application's focus plugin operation.
        services.AddSingleton<ApplicationFocus>();
        services.AddSingleton<AgentRunForeground>();
        services.AddSingleton<PromptNotifications>();
        // Built from AppPaths.DataDirectory rather than the paths argument, so it does not follow
        // a data directory passed in.
        services.AddSingleton(new ConsentRecords(Path.Combine(AppPaths.DataDirectory, "extensions.json")));
        services.AddSingleton<InferenceUsage>();
        services.AddSingleton<DeclaredSecrets>();
        services.AddSingleton(new SecurityRecordFile(settingsHome ?? SettingsLocations.UserHome));
        services.AddSingleton<VaultSecurityManager>();
        services.AddSingleton(new PluginEncryptionLedger(settingsHome ?? SettingsLocations.UserHome));
        services.AddSingleton<PluginEncryptionCoordinator>();
        services.AddSingleton<PluginDataRemoval>();
        services.AddSingleton<VaultConversion>();
        services.AddSingleton<VaultStartup>();
        services.AddSingleton<Taldenix.Agent.Host.Core.OAuth.BrokerAccount>();
        services.AddSingleton<AuthServerAccountManager>();
        services.AddSingleton<VaultKeyActions>();
        services.AddSingleton<OAuthAccounts>();
        // Plugins never construct capabilities, IPC publishers or broker leases.
        services.AddSingleton<PluginServiceBindingsFactory>();
        services.AddSingleton<FileOpenerRegistry>();
        services.AddSingleton<ComposerCommandSources>();
        services.AddSingleton<FileLinkOpener>();
        services.AddSingleton<IPluginToolSchemaValidator, PluginToolSchemaValidator>();
        services.AddSingleton<PluginJournal>();
        // Package roots come from settings, given the bundled plugin and extension roots, and are
        // read through the token-taking delegate each time they are requested.
        services.AddSingleton(provider => new PluginHostOptions(
            token => provider.GetRequiredService<CoreSettings>().ReadPackageRootsAsync([layout.BundledPluginsRoot, layout.BundledExtensionsRoot], token),
            layout.BundledPluginsRoot,
            layout.BundledExtensionsRoot));
        services.AddSingleton(new PluginStartupLayoutPlanner(PluginDockPlacement.All));
        services.AddSingleton<IPluginPackageRuntime>(provider => new PluginPackageRuntime(
            provider.GetRequiredService<PluginStartupLayoutPlanner>(),
            provider.GetRequiredService<IFileMetadata>(),
            provider.GetRequiredService<INativeImageInspector>(),
            provider.GetRequiredService<ExtensionHostLibraries>()));
        services.AddSingleton<PluginDiscovery>();
        // TryAdd keeps a startup-options registration that a test added earlier. Otherwise the
        // bundled defaults come from the bundled feature file.
        services.TryAddSingleton(provider => new PluginStartupOptions { BundledDefaults = ResolveBundledFeatures(provider.GetRequiredService<PluginHostOptions>()) });
        services.AddSingleton<PluginTransitionReservations>();
        services.AddSingleton<PluginGenerationRegistry>();
        services.AddSingleton<PluginRuntimeOperations>();
        services.AddSingleton<PluginGenerationExecutor>();
        services.AddSingleton<PluginLifecycleCallbacks>();
        services.AddSingleton<CoreUpgradeLedger>();
        services.AddSingleton<CoreDataJournal>();
        services.AddSingleton<CoreUpgradeAdmission>();
        services.AddSingleton<CoreUpgradePreparation>();
        services.AddSingleton<CoreUpgradeRetirement>();
        services.AddSingleton<CoreUpgradeExecution>();
        services.AddSingleton<HostCodeUpgradeGate>();
        // Uses the static Serilog logger rather than the registered one, and resolves INotifier
        // with GetService, so it may be null here.
        services.AddSingleton(provider => new WorkStops(provider.GetRequiredService<ICoreSessions>(), provider.GetRequiredService<CoreSettings>(), provider.GetRequiredService<TimeProvider>(), Serilog.Log.Logger, provider.GetService<INotifier>()));
        services.AddSingleton(provider => new HostUpgradeCoordinator(
            provider.GetRequiredService<IHostUpgradePlatform>(),
            provider.GetRequiredService<ICoreSessions>(),
            provider.GetRequiredService<HostCodeUpgradeGate>(),
            provider.GetRequiredService<PendingPrompts>(),
            provider.GetRequiredService<IHostUpgradeRecordStore>(),
            provider.GetRequiredService<WorkStops>(),
            provider.GetRequiredService<CoreSettings>(),
            provider.GetRequiredService<TimeProvider>(),
            Serilog.Log.Logger,
            new HostInstallRecovery(
                provider.GetRequiredService<HostRollbackNotice>(),
                // The fresh process checks that the relocated launcher serves before restart work.
                token => new HostServeCheck(
                        provider.GetRequiredService<ApplicationLifetime>(),
                        provider.GetRequiredService<IPluginManager>(),
                        provider.GetRequiredService<ICoreSessions>(),
                        provider.GetRequiredService<BrokerAccount>())
                    .RunAsync(token),
                // A stranded host cannot serve; an unverifiable checkpoint forces its exit
                // without acknowledgment.
                () => provider.GetRequiredService<IImmediateExit>().Exit(1)),
            provider.GetRequiredService<IPluginManagementLifecycle>()));
        services.AddSingleton(_ => new HostRollbackNotice(AppPaths.HostUpgradesDirectory));
        services.AddSingleton<IHostUpgrades>(provider => provider.GetRequiredService<HostUpgradeCoordinator>());
        services.AddSingleton<CoreUpgradeSupervisor>();
        services.AddSingleton<CoreUpgradeRequests>();
        services.AddSingleton<ICoreUpgradeStatus>(provider => provider.GetRequiredService<CoreUpgradeLedger>());
        services.AddSingleton<CoreProviderPromotion>();
        services.AddSingleton<CoreActivationPlanner>();
        services.AddSingleton<CoreActivationExecutor>();
        services.AddSingleton<CoreMemoryStoreVersions>();
        services.AddSingleton<CoreBootstrapSupervisor>();
        services.AddSingleton<PluginManagerRunState>();
        services.AddSingleton<PluginCatalog>();
        services.AddSingleton<PluginStartupPreparation>();
        services.AddSingleton(PluginManagementRole.Contract);
        services.AddSingleton(ThemeManagementRole.Contract);
        services.AddSingleton(ToolsRole.Contract);
        services.AddSingleton(SessionsRole.Contract);
        services.AddSingleton(SessionStoreRole.Contract);
        services.AddSingleton(NavigationRole.Contract);
        services.AddSingleton(ConversationRole.Contract);
        services.AddSingleton(InferenceRole.Contract);
        services.AddSingleton(GitRole.Contract);
        // The themes role is optional; every other role is required.
        services.AddSingleton(provider => new CoreRolePolicies(provider.GetRequiredService<CoreServiceContracts>(), [
            new CoreRolePolicy(
                RoleId: "core.plugin-management",
                Required: true,
                BundledDefault: ResolveBundledManagement(provider.GetRequiredService<PluginHostOptions>())),
            new CoreRolePolicy("core.themes", Required: false, BundledDefault: ResolveBundledThemes(provider.GetRequiredService<PluginHostOptions>())),
            new CoreRolePolicy("core.tools", Required: true, BundledDefault: ResolveBundledTools(provider.GetRequiredService<PluginHostOptions>())),
            new CoreRolePolicy("core.sessions", Required: true, BundledDefault: ResolveBundledSessions(provider.GetRequiredService<PluginHostOptions>())),
            new CoreRolePolicy("core.session-store", Required: true, BundledDefault: ResolveBundledSessionStore(provider.GetRequiredService<PluginHostOptions>())),
            new CoreRolePolicy("core.navigation", Required: true, BundledDefault: ResolveBundledNavigation(provider.GetRequiredService<PluginHostOptions>())),
            new CoreRolePolicy("core.conversation", Required: true, BundledDefault: ResolveBundledConversation(provider.GetRequiredService<PluginHostOptions>())),
            new CoreRolePolicy("core.inference", Required: true, BundledDefault: ResolveBundledInference(provider.GetRequiredService<PluginHostOptions>())),
            new CoreRolePolicy("core.git", Required: true, BundledDefault: ResolveBundledGit(provider.GetRequiredService<PluginHostOptions>()))
        ]));
        services.AddSingleton<CoreRolePreferences>();
        services.AddSingleton<CoreCandidateEnablement>();
        services.AddSingleton<CoreRoleSelection>();
        // The release reconciler is keyed by the host's informational version, or by "unversioned"
        // when the assembly carries none.
        services.AddSingleton(provider => new CoreRoleReleaseReconciler(provider.GetRequiredService<IPersist>(), provider.GetRequiredService<CoreRolePreferences>(), typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unversioned"));
        services.AddSingleton<IPluginManagementLifecycle>(provider => new CorePluginManagementLifecycle(
            provider.GetRequiredService<CoreBootstrapSupervisor>(),
            provider.GetRequiredService<CoreUpgradeLedger>(),
            provider.GetRequiredService<PluginJournal>(),
            provider.GetRequiredService<PluginRuntimeOperations>(),
            provider.GetRequiredService<CoreServiceRouter>(),
            provider.GetRequiredService<CoreRolePreferences>(),
            provider.GetRequiredService<CoreCandidateEnablement>(),
            provider.GetRequiredService<CoreRoleReleaseReconciler>(),
            new CoreStartupContext(0, null, null),
            provider.GetRequiredService<PluginStartupPreparation>(),
            provider.GetRequiredService<CoreMemoryStoreVersions>()));
        // The plugin manager client wraps whatever the router returns for the
        // core.plugin-management role.
        services.AddSingleton<IPluginManager>(provider => new PluginManagerClient(provider.GetRequiredService<CoreServiceRouter>().Get<IPluginManagement>("core.plugin-management"), provider.GetRequiredService<PluginManagerRunState>()));
        services.AddSingleton<PluginGenerationFactory>();
        services.AddSingleton(new ExtensionHostOptions(layout.ExtensionHostExecutable, []));
        services.AddSingleton<ExtensionHostLibraries>();
        services.AddSingleton(new PythonEnvironmentOptions(Path.Combine(paths.DataDirectory, "extension-envs"), layout.PythonSdk, Path.Combine(paths.DataDirectory, "python-bytecode")));
        services.AddSingleton<PythonEnvironments>();
        services.AddSingleton<ExtensionLaunchers>();
        // These fallbacks give tests fresh instances. In Run, the instances registered before
        // ConfigureServices already exist, so none of these is added.
        services.TryAddSingleton<LoggingLevelSwitch>();
        services.TryAddSingleton<ApplicationDiagnosticLevel>();
        services.TryAddSingleton<PluginLogBuffer>();
        services.AddSingleton<PluginEventLogging>();
        services.AddSingleton(platform.SessionStoreLocks);
        // Safe durability is fixed for every run. A null directory becomes the empty string, which
        // the parameter documentation defines as the platform default.
        services.AddSingleton(new SessionStoreOptions { Location = sessionStoreDirectory ?? string.Empty, Durability = SessionDurability.Safe });
        services.AddSingleton<OverlayState>();
        services.AddSingleton<SessionCommands>();
        services.AddSingleton(new ThemeLocations(AppPaths.ThemesDirectory));
        services.AddSingleton<IThemeManagement>(provider => new ThemeManagementClient(provider.GetRequiredService<CoreServiceRouter>().Get<IThemeManagement>("core.themes"), provider.GetRequiredService<ThemeNotifications>()));
        services.AddSingleton<AppearanceState>();
        services.AddSingleton<ThemeNotifications>();
        services.AddSingleton<ICoreInference>(provider => new CoreInferenceClient(provider.GetRequiredService<CoreServiceRouter>().Get<ICoreInference>("core.inference"), provider.GetRequiredService<PluginPublicationState>(), provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<InferenceModelCatalog>();
        services.AddSingleton<IModelCatalog>(static provider => provider.GetRequiredService<InferenceModelCatalog>());
        services.AddSingleton<InferenceUpgradeRestart>();
        services.AddSingleton<NotificationRouter>();
        services.AddSingleton<INotifier>(static provider => provider.GetRequiredService<NotificationRouter>());
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<ICoreTools>(static provider => new CoreToolsClient(provider.GetRequiredService<CoreServiceRouter>().Get<ICoreTools>("core.tools"), provider.GetRequiredService<PluginPublicationState>(), provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<ICoreGit>(static provider => new CoreGitClient(provider.GetRequiredService<CoreServiceRouter>().Get<ICoreGit>("core.git"), provider.GetRequiredService<PluginPublicationState>(), provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<ICoreSessions>(static provider => new CoreSessionsClient(provider.GetRequiredService<CoreServiceRouter>().Get<ICoreSessions>("core.sessions"), provider.GetRequiredService<PluginPublicationState>(), provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<SessionsRelay>();
        services.AddSingleton<ISessionsView>(provider => provider.GetRequiredService<SessionsRelay>());
        services.AddSingleton<HostActivityCensus>();
        services.AddSingleton(provider => new AgentWorkIdleSleep(
            token => provider.GetRequiredService<HostActivityCensus>().PollAsync(token),
            provider.GetRequiredService<IIdleSleepActivity>(),
            provider.GetRequiredService<ISessionEvents>()));
        services.AddSingleton<PluginWorkAttribution>();
        services.AddSingleton<ShellRecoveryNotices>();
        services.AddSingleton<ISessionsPublisher>(provider => provider.GetRequiredService<SessionsRelay>());
        services.AddSingleton<ISessionEvents>(provider => provider.GetRequiredService<SessionsRelay>());
        services.AddSingleton<ISessionCommands, SessionCommandRoute>();
        // RuntimeInformation.RuntimeIdentifier supplies the running platform's identifier, such as
        // linux-x64, and the store gets its own HttpClient.
        services.AddSingleton(provider => new DriverStore(paths.DataDirectory, RuntimeInformation.RuntimeIdentifier, DriverStore.DefaultReleaseBase, provider.GetRequiredService<DriverPrerequisites>(), new HttpClient(), TimeProvider.System));
        services.AddSingleton<IDriverLeases>(provider => provider.GetRequiredService<DriverStore>());
        services.AddSingleton(provider => new EngineLauncher(layout, provider.GetRequiredService<PluginGenerationRegistry>(), provider.GetRequiredService<IDriverLeases>(), TimeProvider.System, provider.GetRequiredService<Serilog.ILogger>()));
        services.AddSingleton<IEngineLauncher>(provider => provider.GetRequiredService<EngineLauncher>());
        services.AddSingleton<InferenceRelay>();
        services.AddSingleton<IInferenceView>(provider => provider.GetRequiredService<InferenceRelay>());
        services.AddSingleton<EmbeddingModelChanges>();
        services.AddSingleton<IInferencePublisher>(provider => provider.GetRequiredService<InferenceRelay>());
        // The alias is resolved lazily, so it can point at HostScopes even though HostScopes is
        // registered further down.
        services.AddSingleton<IFileAccess>(provider => provider.GetRequiredService<HostScopes>());
        services.AddSingleton<PluginProcessAccessFactory>();
        services.AddSingleton<IFileScopeFactory, PhysicalFileScopeFactory>();
        services.AddSingleton<HostScopeAuthority>();
        services.AddSingleton<HostScopes>();
        // Explicit native dialogs: singular in-flight, the loop stays responsive, and
        // the Avalonia picker remains only a fallback with no native provider.
        services.AddSingleton<INativeModals, NativeModals>();
        // The owner window is looked up each time the picker is used, because no main window
        // exists when this is registered.
        services.AddSingleton<IFilePicker>(provider => new AvaloniaFilePicker(() => ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow, provider.GetRequiredService<INativeModals>()));
    }

    /// <summary>A bundled feature designation: its kind, identity, version and default enablement.</summary>
    private sealed record BundledFeature(string Kind, string Id, string Version, bool Enabled = true);
    private sealed record BundledFeatures(int FormatVersion, ImmutableArray<BundledFeature> Features);
    /// <summary>
    /// CamelCase names, unknown properties rejected, constructor parameters without defaults
    /// required, and nullability enforced. The expected shape is an object with formatVersion and a
    /// features array whose entries carry kind, id, version and an optional enabled flag.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions BundledFeaturesJson = new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true };
    /// <summary>
    /// Each role resolver reads its version from assembly metadata under a fixed key, and Single
    /// throws when the key is missing or repeated. The candidate directory is the role's package
    /// directory for that version under the bundled root.
    /// </summary>
    internal static CandidateKey ResolveBundledManagement(PluginHostOptions paths) { string version = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "BundledPluginManagementVersion").Value!; return new("com.dortevel.agent.plugin-management", version, Path.Combine(paths.BundledRoot, PluginManagementRole.PackageDirectory(version))); }
    internal static CandidateKey ResolveBundledThemes(PluginHostOptions paths) { string version = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "BundledThemesVersion").Value!; return new("com.dortevel.agent.themes", version, Path.Combine(paths.BundledRoot, ThemeManagementRole.PackageDirectory(version))); }
    internal static CandidateKey ResolveBundledTools(PluginHostOptions paths) { string version = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "BundledToolsVersion").Value!; return new("com.dortevel.agent.tools", version, Path.Combine(paths.BundledRoot, ToolsRole.PackageDirectory(version))); }
    internal static CandidateKey ResolveBundledSessions(PluginHostOptions paths) { string version = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "BundledSessionsVersion").Value!; return new("com.dortevel.agent.sessions", version, Path.Combine(paths.BundledRoot, SessionsRole.PackageDirectory(version))); }
    internal static CandidateKey ResolveBundledSessionStore(PluginHostOptions paths) { string version = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "BundledSessionStoreSqliteVersion").Value!; return new("com.dortevel.agent.session-store.sqlite", version, Path.Combine(paths.BundledRoot, SessionStoreRole.PackageDirectory(version))); }
    internal static CandidateKey ResolveBundledNavigation(PluginHostOptions paths) { string version = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "BundledNavigationVersion").Value!; return new("com.dortevel.agent.navigation", version, Path.Combine(paths.BundledRoot, NavigationRole.PackageDirectory(version))); }
    internal static CandidateKey ResolveBundledInference(PluginHostOptions paths) { string version = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "BundledInferenceVersion").Value!; return new("com.dortevel.agent.inference", version, Path.Combine(paths.BundledRoot, InferenceRole.PackageDirectory(version))); }
    internal static CandidateKey ResolveBundledGit(PluginHostOptions paths) { string version = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "BundledGitVersion").Value!; return new("taldenix.core-git", version, Path.Combine(paths.BundledRoot, GitRole.PackageDirectory(version))); }
    internal static CandidateKey ResolveBundledConversation(PluginHostOptions paths) { string version = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "BundledConversationVersion").Value!; return new("com.dortevel.agent.conversation", version, Path.Combine(paths.BundledRoot, ConversationRole.PackageDirectory(version))); }
    /// <summary>
    /// Reads the optional feature file and turns each entry into a candidate key with its default
    /// enablement. Any error rejects the whole file, which is logged, and the method returns an
    /// empty list, so a partial set is never applied.
    /// </summary>
    internal static ImmutableArray<PluginBundledDefault> ResolveBundledFeatures(PluginHostOptions paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        string path = Path.Combine(Path.GetDirectoryName(paths.BundledRoot)!, BundledFeaturesFile);
        // A missing file is not an error and produces no log entry.
        if (!File.Exists(path)) return [];
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { AllowDuplicateProperties = false });
            BundledFeatures features = JsonSerializer.Deserialize<BundledFeatures>(document.RootElement, BundledFeaturesJson) ?? throw new InvalidDataException("The file contains no document.");
            // Only format version 1 is accepted.
            if (features.FormatVersion != 1) throw new InvalidDataException($"Format version {features.FormatVersion} is not supported.");
            HashSet<string> identifiers = new(StringComparer.Ordinal);
            ImmutableArray<PluginBundledDefault>.Builder defaults = ImmutableArray.CreateBuilder<PluginBundledDefault>();
            foreach (var feature in features.Features)
            {
                // A null entry, an ID that fails the syntax check, or an ID seen earlier fails the
                // file. IDs are compared ordinally, so names differing only in case are distinct.
                if (feature is null || !PluginIdSyntax.IsValid(feature.Id) || !identifiers.Add(feature.Id))
                    throw new InvalidDataException($"Feature ID '{feature?.Id}' is invalid or repeated.");
                // Parsed only to validate the version; a malformed version throws and is caught
                // below.
                PluginVersion.Parse(feature.Version);
                // Kind selects the root: plugin uses the bundled plugin root, extension the
                // bundled extension root, and any other value fails the file.
                string root = feature.Kind switch { "plugin" => paths.BundledRoot, "extension" => paths.ExtensionBundledRoot, _ => throw new InvalidDataException($"Feature kind '{feature.Kind}' is not plugin or extension.") };
                // The directory is named ID, dash, version. Example: ID alpha with version 2.1.0
                // under kind plugin gives the bundled plugin root plus alpha-2.1.0.
                defaults.Add(new(new CandidateKey(feature.Id, feature.Version, Path.Combine(root, feature.Id + "-" + feature.Version)), feature.Enabled));
            }
            return defaults.ToImmutable();
        }
        catch (Exception error) when (error is JsonException or InvalidDataException or FormatException or ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            Log.Error("Bundled feature designations in {BundledFeaturesFile} were not read ({ErrorType}: {Reason}); no feature default is designated", path, error.GetType().Name, error.Message);
            return [];
        }
    }

    /// <summary>
    /// Receives the Start callback from Run and calls it once the framework has initialized.
    /// </summary>
    private sealed class DesktopApplication(Action<Window> start) : Application
    {
        public override void Initialize()
        {
            Name = "Taldenix";
            // Avalonia's built-in Fluent device palette first, then the shell theme layered over
            // it: the theme owns the per-element primary/secondary colors, while Fluent still
            // supplies the framework device colors and control templates.
            Styles.Add(new FluentTheme());
            Styles.Add(new Taldenix.Agent.Host.Ui.Themes.ShellTheme());
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                // These are defaults only. Start attaches DesktopWindowState and
                // ShellWindowPlacement, which may restore remembered geometry over them.
                Window window = new() { Title = string.Empty, Width = 1440, Height = 900, MinWidth = 1000, MinHeight = 520, WindowStartupLocation = WindowStartupLocation.CenterScreen };
                // A display validation probe opens the window centered on the display
                // whose name is given, so each captured image proves the display it was taken on.
                string? display = Environment.GetEnvironmentVariable(WindowDisplayVariable);
                // Placement waits until the window has opened, when its bounds and the screen list
                // are available to PlaceOn.
                if (display is { Length: > 0 }) window.Opened += (_, _) => PlaceOn(window, display);
                lifetime.MainWindow = window;
                // Both headless and detected platforms run the classic desktop lifetime, so this
                // branch is the one that calls Start. Start runs before the base method completes
                // initialization.
                start(window);
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
