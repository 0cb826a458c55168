/*
 * Installs the macOS host and verifies bundles through MacOsBundleCheck, blocking on its async
 * checks and turning InvalidDataException or IOException into a failure result while other
 * exceptions propagate. Install hands itself to HostInstallWatch as the IHostInstallSteps, so the
 * staged check, stopping, exchange and opening below are driven from there. StopHosts and
 * IsHostRunning build the same RunningHostPattern, so pkill kills exactly what pgrep then waits
 * on. Exchange swaps the destination and staging names, then syncs both parent directories.
 */
namespace Taldenix.Agent.Host.Hosting;

using System.Runtime.Versioning;
using System.Text;
using Taldenix.Agent.Host.AppIdentity.MacOS;
using Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Installs the host on macOS: verifies bundles, stops the hosts running out
/// of the destination, exchanges the staged bundle with it and opens it.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacOsHostInstaller : IHostInstaller, IHostInstallSteps
{
    internal const string Pkill = "/usr/bin/pkill";
    internal const string Pgrep = "/usr/bin/pgrep";
    internal const string HostExecutable = "Taldenix.Agent.Host.Desktop";

    /// <summary>
    /// Each of these characters gets a backslash before it, so the destination path matches
    /// literally in the extended regular expression pkill and pgrep take.
    /// </summary>
    private const string EreMetacharacters = ".[]()*+?{}|^$\\";

    /// <inheritdoc />
    public int Verify(string candidate, string installed, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(output);

        try
        {
            // A null identity means the candidate was refused; the caller sees exit code 1 with
            // nothing written.
            BundleIdentity? candidateIdentity = MacOsBundleCheck.VerifyAsync(
                candidate, installed, CancellationToken.None).GetAwaiter().GetResult();
            if (candidateIdentity is null)
            {
                return 1;
            }

            string? installedBuild = MacOsBundleCheck.InstalledBuildAsync(installed, CancellationToken.None)
                .GetAwaiter().GetResult();
            if (installedBuild is null)
            {
                return 1;
            }

            // On success, output gets exactly three lines: candidate version, candidate build,
            // then installed build.
            output.Write(
                $"{candidateIdentity.Version}{Environment.NewLine}{candidateIdentity.Build}{Environment.NewLine}" +
                $"{installedBuild}{Environment.NewLine}");
            output.Flush();
            return 0;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            // The exception message is written without a trailing newline, unlike the success
            // lines.
            output.Write(exception.Message);
            output.Flush();
            return 1;
        }
    }

    /// <inheritdoc />
    public bool VerifyRestorePoint(string restorePoint, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(output);

        try
        {
            // Any non-null result from CheckAsync counts as a passing restore point.
            if (MacOsBundleCheck.CheckAsync(restorePoint, MacAppBundle.RunProcessAsync, CancellationToken.None)
                .GetAwaiter().GetResult() is not null)
            {
                return true;
            }

            output.WriteLine("The restore point " + restorePoint + " failed its check.");
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            output.WriteLine("The restore point " + restorePoint + " could not be checked: " + exception.Message);
        }

        return false;
    }

    /// <inheritdoc />
    public int Install(HostInstall install) =>
        new HostInstallWatch(this, TimeProvider.System, Thread.Sleep).Run(install);

    /// <inheritdoc />
    public void WaitForExit(int pid) => PosixInterop.WaitForExit(pid);

    /// <inheritdoc />
    public string? VerifyStaged(string staging, string destination, string build)
    {
        try
        {
            BundleIdentity? identity = MacOsBundleCheck.VerifyAsync(staging, destination, CancellationToken.None)
                .GetAwaiter().GetResult();
            if (identity is null)
            {
                return "The staged bundle's signature, team, identifier, version or build was refused.";
            }

            // The build must equal the expected string exactly; null means accepted, any other
            // return is the reason for refusal.
            return identity.Build == build
                ? null
                : $"The staged bundle carries build {identity.Build}, not {build}.";
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            return exception.Message;
        }
    }

    /// <inheritdoc />
    public void StopHosts(string destination)
    {
        // SIGKILL goes to every process whose full command line matches, then polling runs at most
        // 50 times, 200 ms apart, about 10 s. It returns without error even if a host is still
        // running.
        MacOsBundleCheck.Run(Pkill, ["-KILL", "-f", RunningHostPattern(destination)]);
        for (int poll = 0; poll < 50 && HostRunning(destination); poll++)
        {
            Thread.Sleep(200);
        }
    }

    /// <inheritdoc />
    public bool Open(string destination) => OpenApplication(destination);

    /// <summary>
    /// The pattern pkill and pgrep match the host's own command line against —
    /// the destination anchors it to this bundle, so a host the user runs from
    /// the development output is neither stopped nor waited on.
    /// </summary>
    internal static string RunningHostPattern(string destination)
    {
        // Example: "/Applications/Taldenix.app" yields
        // "^/Applications/Taldenix\.app/Contents/MacOS/Taldenix.Agent.Host.Desktop( |$)".
        StringBuilder pattern = new("^");
        foreach (char character in destination)
        {
            if (EreMetacharacters.Contains(character, StringComparison.Ordinal))
            {
                pattern.Append('\\');
            }

            pattern.Append(character);
        }

        // "( |$)" requires a space or the end after the executable name, so a longer name sharing
        // this prefix is not matched.
        return pattern.Append("/Contents/MacOS/").Append(HostExecutable).Append("( |$)").ToString();
    }

    /// <inheritdoc />
    public bool HostRunning(string destination) => IsHostRunning(destination);

    /// <summary>
    /// Whether the host is running out of this bundle. pgrep exits 1 only when
    /// nothing matched — a tooling failure may not be read as a stopped host.
    /// </summary>
    internal static bool IsHostRunning(string destination) =>
        MacOsBundleCheck.Run(Pgrep, ["-f", RunningHostPattern(destination)]).ExitCode != 1;

    /// <inheritdoc />
    public bool Exchange(string destination, string staging)
    {
        // A non-zero result means the names were not exchanged, and nothing is synced.
        if (PosixInterop.ExchangeNames(destination, staging) != 0)
        {
            return false;
        }

        try
        {
            // Both parent directories are synced so the exchanged entries are flushed; a sync
            // failure reports false even though the exchange already happened.
            PosixInterop.SyncDirectory(Path.GetDirectoryName(destination));
            PosixInterop.SyncDirectory(Path.GetDirectoryName(staging));
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// -n asks open for a new instance even if one already runs; only exit code 0 counts as opened.
    /// </summary>
    private static bool OpenApplication(string application) =>
        MacOsBundleCheck.Run(MacOsRelauncher.Open, ["-n", application]).ExitCode == 0;
}
