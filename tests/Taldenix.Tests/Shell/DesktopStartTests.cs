using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Desktop;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Host.Platform;
using Taldenix.Agent.Host.Ui.Components.Shell;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Persist;
using Xunit;

namespace Taldenix.Tests.Shell;

/// <summary>The program's own starts run after the other tests, alone: their shutdown has the program's 30 s deadline.</summary>
[CollectionDefinition(nameof(DesktopStartTests), DisableParallelization = true)]
public sealed class DesktopProcessCollection;

[Collection(nameof(DesktopStartTests))]
public sealed class DesktopStartTests
{
    /// <summary>As Program.Run: the platform of the running system, its process prepared, then the composition on an isolated profile.</summary>
    internal static ServiceProvider Compose(Action<IServiceCollection>? replace = null)
    {
        var home = Directory.CreateTempSubdirectory("desktop-start-").FullName;
        var platform = PlatformComposition.CreateDesktopPlatform(AppContext.BaseDirectory);
        platform.PrepareProcess();
        var services = new ServiceCollection();
        Program.ConfigureServices(services, Path.Combine(home, "sessions"), Path.Combine(home, ".agent-ds"), platform,
            new PlatformPaths(Path.Combine(home, "data"), AppContext.BaseDirectory, home), headless: true, isolatedTestRun: true);
        // The program's isolated run has the profile as its home, so its durable state (the plugin load log among it) is its
        // own; here the process's home is shared by every composition, and one's load in flight reads to another as a
        // load that ended its run, which holds that plugin back.
        services.AddSingleton<IPersist>(new OsUserPersist(Path.Combine(home, "state")));
        replace?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The window's content as Program.Start sets it: the startup gate over the shell, from the
    /// program's own composition on an isolated profile; preparation (storage, settings, vault,
    /// permission rules, plugin preparation) completes and the gate builds the shell beneath it.
    /// </summary>
    [Fact]
    public Task Preparation_completes_and_the_startup_gate_builds_the_shell() => UiSession.Run(async () =>
    {
        await using var provider = Compose();
        var shell = provider.GetRequiredService<ShellContext>();
        ShellView? built = null;
        var gate = new StartupGate(shell, () => built = new ShellView(shell));
        var window = new Window { Content = gate, Width = 1440, Height = 900 };
        window.Show();

        var application = provider.GetRequiredService<ApplicationLifetime>();
        await application.PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));
        for (var i = 0; i < 100 && built is null; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }

        var state = await application.GetStateAsync(CancellationToken.None);
        Assert.True(state.IsPrepared, state.Failure);
        Assert.NotNull(built);
        // The shell's renderer work loads the plugins and completes the start; every enabled bundled default then runs,
        // as the plugins page's catalog lists it.
        for (var i = 0; i < 1200 && !state.IsReady && state.Failure is null; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
            state = await application.GetStateAsync(CancellationToken.None);
        }
        Assert.True(state.IsReady, state.Failure);
        var catalog = await provider.GetRequiredService<IPluginManager>().ReadCatalogAsync().WaitAsync(TimeSpan.FromSeconds(60));
        foreach (var feature in Program.ResolveBundledFeatures(provider.GetRequiredService<PluginHostOptions>()).Where(feature => feature.Enabled))
            Assert.True(catalog.Families.SingleOrDefault(family => family.PluginId == feature.Candidate.PluginId) is
                { EffectiveState: PluginEffectiveState.Enabled, ActiveGeneration: not null }, feature.Candidate.PluginId + " is not running");
        // Their tools are all offered to agent runs: none is left out for a clash or an undescribed parameter.
        var publication = provider.GetRequiredService<PluginPublicationState>().Current;
        Assert.True(publication.LeftOutTools.IsEmpty, string.Join("; ", publication.ToolWarnings.Select(warning => $"{warning.PluginId} {warning.ToolId}: {warning.Message}")));
        window.Close();
    });

    /// <summary>The built desktop program, to be started with HOME and TALDENIX_TEST_PROFILE_HOME set.</summary>
    private static System.Diagnostics.ProcessStartInfo Desktop(string home, string profile, params string[] arguments)
    {
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Taldenix.Agent.Host.Desktop"), arguments)
            { RedirectStandardError = true, RedirectStandardOutput = true };
        start.Environment["HOME"] = home;
        start.Environment["TALDENIX_TEST_PROFILE_HOME"] = profile;
        return start;
    }

    /// <summary>The built desktop program run to its end: its exit code, standard error and standard output.</summary>
    internal static async Task<(int Code, string Error, string Output)> StartProgramAsync(string home, string profile, params string[] arguments)
    {
        using var process = System.Diagnostics.Process.Start(Desktop(home, profile, arguments))!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(120));
        return (process.ExitCode, error.Trim(), await output);
    }

    /// <summary>
    /// The program's start refuses a test profile that is not an existing absolute folder, or one that is not the
    /// effective user home, with exit code 1 and the reason on standard error, before it touches any settings.
    /// </summary>
    [Fact]
    public async Task An_invalid_test_profile_ends_the_start_with_exit_1_and_its_reason()
    {
        var home = Directory.CreateTempSubdirectory("profile-").FullName;
        Assert.Equal((1, "The isolated test profile home is invalid.", ""), await StartProgramAsync(home, "profile", "--headless"));
        Assert.Equal((1, "The isolated test profile does not own the effective home and application-data directories.", ""),
            await StartProgramAsync(home, Directory.CreateTempSubdirectory("other-").FullName, "--headless"));
        Assert.Empty(Directory.GetFileSystemEntries(home));
    }

    /// <summary>
    /// A headless start that fails (here its settings file cannot be read) quits with exit code 1 and logs why.
    /// </summary>
    [Fact]
    public async Task A_failed_headless_start_ends_with_exit_1_and_its_reason()
    {
        var home = Directory.CreateTempSubdirectory("failing-").FullName;
        Directory.CreateDirectory(Path.Combine(home, ".agent-ds"));
        File.WriteAllText(Path.Combine(home, ".agent-ds", "settings.json"), "{ not json");
        var (code, _, output) = await StartProgramAsync(home, home, "--headless");
        Assert.Equal(1, code);
        Assert.Contains("Headless startup failed, so the application closes with exit code 1: Application startup failed (System.Text.Json.JsonReaderException)", output);
    }

    /// <summary>
    /// The window start under Xvfb, its one screen split into two RandR monitors LEFT and RIGHT (1600x1000 each):
    /// TALDENIX_WINDOW_DISPLAY naming the second (any case) opens the 1440x900 window centred on it, not on the first.
    /// </summary>
    [Fact]
    public async Task TALDENIX_WINDOW_DISPLAY_opens_the_window_centred_on_the_display_it_names()
    {
        // -displayfd 1 prints a free display number; -noreset keeps the monitors once xrandr disconnects.
        using var xvfb = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 3200x1000x24 -nolisten tcp -noreset")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        System.Diagnostics.Process? program = null;
        try
        {
            var display = ":" + await xvfb.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));
            string X(string tool, string arguments)
            {
                var start = new System.Diagnostics.ProcessStartInfo(tool, arguments) { RedirectStandardOutput = true };
                start.Environment["DISPLAY"] = display;
                using var run = System.Diagnostics.Process.Start(start)!;
                var output = run.StandardOutput.ReadToEnd();
                run.WaitForExit();
                return output;
            }
            // LEFT takes the screen's output (replacing its automatic monitor), RIGHT has none.
            X("xrandr", "--setmonitor LEFT 1600/423x1000/265+0+0 screen");
            X("xrandr", "--setmonitor RIGHT 1600/423x1000/265+1600+0 none");
            var home = Directory.CreateTempSubdirectory("display-").FullName;
            var start = Desktop(home, home);
            start.Environment["DISPLAY"] = display;
            start.Environment[Program.WindowDisplayVariable] = "right";
            program = System.Diagnostics.Process.Start(start)!;
            program.BeginOutputReadLine();
            program.BeginErrorReadLine();
            // The program's window as the X server places it, e.g. `("Taldenix.Agent.Host.Desktop" ...)  1440x900+1680+50  +1680+50`.
            string? window = null;
            for (var i = 0; i < 1200 && window?.Contains("1440x900+1680+50", StringComparison.Ordinal) != true && !program.HasExited; i++, await Task.Delay(50))
                window = X("xwininfo", "-root -tree").Split('\n').LastOrDefault(line => line.Contains("Taldenix.Agent.Host.Desktop") && line.Contains("1440x900"));
            Assert.Contains("1440x900+1680+50", window);
        }
        finally
        {
            program?.Kill(entireProcessTree: true);
            program?.Dispose();
            // SIGTERM, so Xvfb removes its lock file and socket.
            System.Diagnostics.Process.Start("kill", ["-TERM", xvfb.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)])!.WaitForExit();
            await xvfb.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        }
    }

    /// <summary>
    /// The window under Xvfb, clicked once (a press in the window, as any use of it begins), then SIGTERM: the close
    /// runs in order, every plugin generation unloads (none missed its deadline) and the program ends with exit 0.
    /// </summary>
    [Fact]
    public async Task After_a_click_in_the_window_SIGTERM_unloads_every_plugin_generation_and_exits_0()
    {
        using var xvfb = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1600x1000x24 -nolisten tcp -noreset")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        System.Diagnostics.Process? program = null;
        var log = new System.Text.StringBuilder();
        string Log() { lock (log) return log.ToString(); }
        try
        {
            var display = ":" + await xvfb.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));
            var home = Directory.CreateTempSubdirectory("quit-").FullName;
            var start = Desktop(home, home);
            start.Environment["DISPLAY"] = display;
            program = System.Diagnostics.Process.Start(start)!;
            var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            program.OutputDataReceived += (_, line) =>
            {
                lock (log) log.AppendLine(line.Data);
                if (line.Data?.Contains("Agent-DS Successfully Loaded", StringComparison.Ordinal) == true) ready.TrySetResult();
            };
            program.ErrorDataReceived += (_, line) => { lock (log) log.AppendLine(line.Data); };
            program.BeginOutputReadLine();
            program.BeginErrorReadLine();
            await Task.WhenAny(ready.Task, program.WaitForExitAsync(), Task.Delay(TimeSpan.FromMinutes(3)));
            Assert.True(ready.Task.IsCompleted, Log());
            await Task.Delay(1000);
            // The window (1440x900, centred) clicked in its conversation area.
            var click = new System.Diagnostics.ProcessStartInfo("xdotool", "mousemove 800 500 click 1");
            click.Environment["DISPLAY"] = display;
            System.Diagnostics.Process.Start(click)!.WaitForExit();
            await Task.Delay(1000);

            System.Diagnostics.Process.Start("kill", ["-TERM", program.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)])!.WaitForExit();
            await program.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(1));
            Assert.True(program.ExitCode == 0 && Log().Contains("Agent-DS orderly shutdown complete", StringComparison.Ordinal), Log());
            Assert.DoesNotContain("was not released", Log());
            Assert.DoesNotContain("missed its retirement deadline", Log());
        }
        finally
        {
            if (program is { HasExited: false }) program.Kill(entireProcessTree: true);
            program?.Dispose();
            System.Diagnostics.Process.Start("kill", ["-TERM", xvfb.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)])!.WaitForExit();
            await xvfb.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        }
    }

    /// <summary>
    /// The real start, headless, on a profile of its own: the bundled core packages load, the application
    /// becomes ready and the control socket answers the program's own `status` command; SIGTERM then closes it
    /// in order (its plugin generations retired and unloaded) with exit code 0, not by the forced exit.
    /// </summary>
    [Fact]
    public async Task The_headless_start_becomes_ready_answers_status_and_closes_in_order_on_SIGTERM()
    {
        var home = Directory.CreateTempSubdirectory("start-").FullName;
        using var process = System.Diagnostics.Process.Start(Desktop(home, home, "--headless"))!;
        var log = new System.Text.StringBuilder();
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        process.OutputDataReceived += (_, line) =>
        {
            lock (log) log.AppendLine(line.Data);
            if (line.Data?.Contains("Agent-DS Successfully Loaded", StringComparison.Ordinal) == true) ready.TrySetResult();
        };
        process.ErrorDataReceived += (_, line) => { lock (log) log.AppendLine(line.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await Task.WhenAny(ready.Task, process.WaitForExitAsync(), Task.Delay(TimeSpan.FromMinutes(3)));
            var socket = HeadlessControl.SocketPath(Path.Combine(home, ".agent-ds"));
            for (var i = 0; i < 100 && ready.Task.IsCompleted && !File.Exists(socket); i++) await Task.Delay(50);
            string Log() { lock (log) return log.ToString(); }
            Assert.True(ready.Task.IsCompleted && File.Exists(socket), Log());

            var status = await StartProgramAsync(home, home, "status");
            Assert.Equal(0, status.Code);
            Assert.Contains("Account: not signed in", status.Output);

            System.Diagnostics.Process.Start("kill", ["-TERM", process.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)])!.WaitForExit();
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(1));
            Assert.True(process.ExitCode == 0 && Log().Contains("Agent-DS orderly shutdown complete", StringComparison.Ordinal), Log());
            // Every generation unloads, the conversation and navigation ones too (mounted in the shell that closing detaches).
            Assert.DoesNotContain("was not released", Log());
        }
        finally
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
    }
}
