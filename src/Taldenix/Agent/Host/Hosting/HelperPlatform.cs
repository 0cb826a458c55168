namespace Taldenix.Agent.Host.Hosting;

/// <summary>
/// The per-OS seams the helper modes are built on, bundled so one replaces them all: the helper
/// tool's Program drives the record it is handed and holds no platform code of its own.
/// </summary>
/// <remarks>
/// Where a driver is not available the inert implementations below report an operation the
/// system cannot provide and exit non-zero.
/// </remarks>
/// <param name="Terminal">Replaces the helper process with a program on a terminal.</param>
/// <param name="Relauncher">Waits out a process and starts what the upgrade relaunches.</param>
/// <param name="Installer">Verifies and installs a flat application directory.</param>
/// <param name="Dialog">Shows the fallback window, the native tools.</param>
public sealed record HelperPlatform(
    ITerminalAttach Terminal,
    IRelauncher Relauncher,
    IHostInstaller Installer,
    IShellDialog Dialog);

/// <summary>The inert <see cref="ITerminalAttach"/>, reporting the missing driver.</summary>
public sealed class UnsupportedTerminalAttach : ITerminalAttach
{
    /// <inheritdoc />
    public int AttachAndExec(string tty, string program, IReadOnlyList<string> arguments) =>
        UnsupportedHelperMode.Report();
}

/// <summary>The inert <see cref="IRelauncher"/>, reporting the missing driver.</summary>
public sealed class UnsupportedRelauncher : IRelauncher
{
    /// <inheritdoc />
    public int WaitThenLaunch(int pid, RelaunchKind kind, string target, IReadOnlyList<string> arguments) =>
        UnsupportedHelperMode.Report();
}

/// <summary>The inert <see cref="IHostInstaller"/>, reporting the missing driver.</summary>
public sealed class UnsupportedHostInstaller : IHostInstaller
{
    /// <inheritdoc />
    public int Verify(string candidate, string installed, TextWriter output) =>
        UnsupportedHelperMode.Report();

    /// <inheritdoc />
    public bool VerifyRestorePoint(string restorePoint, TextWriter output) =>
        UnsupportedHelperMode.Report() == 0;

    /// <inheritdoc />
    public int Install(HostInstall install) =>
        UnsupportedHelperMode.Report();

    /// <inheritdoc />
    public bool HostRunning(string destination) => true;

    /// <inheritdoc />
    public void StopHosts(string destination) => UnsupportedHelperMode.Report();
}

/// <summary>The inert <see cref="IShellDialog"/>, reporting the missing driver.</summary>
public sealed class UnsupportedShellDialog : IShellDialog
{
    /// <inheritdoc />
    public int Show(string title, string message, IReadOnlyList<string> labels, int defaultIndex, TextWriter output) =>
        UnsupportedHelperMode.Report();
}

/// <summary>The shared inert-driver exit.</summary>
internal static class UnsupportedHelperMode
{
    /// <summary>
    /// Every inert driver returns this same exit code 3. VerifyRestorePoint compares it with 0 and
    /// so always yields false.
    /// </summary>
    internal static int Report()
    {
        // The message goes to standard error, keeping standard output free for the helper's own
        // results.
        Console.Error.WriteLine("This operation is not available on this operating system.");
        return 3;
    }
}
