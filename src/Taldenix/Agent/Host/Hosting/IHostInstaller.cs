namespace Taldenix.Agent.Host.Hosting;

/// <summary>
/// Process exit codes of the helper; Failure matches the 1 that HostInstallWatch.Run returns.
/// </summary>
public static class HelperExit
{
    public const int Failure = 1;
    public const int Usage = 2;

    public const int Unsupported = 3;

    /// <summary>
    /// 127 is the code shells use when a program cannot be run.
    /// </summary>
    public const int CannotRun = 127;
}

/// <summary>
/// Verification and installation of host bundles.
/// </summary>
public interface IHostInstaller
{
    /// <summary>
    /// Verifies the candidate bundle against the installed one, writes the
    /// verdict to `output` and returns the process code.
    /// </summary>
    public int Verify(string candidate, string installed, TextWriter output);

    /// <summary>
    /// Whether the restore point is a bundle that passes verification.
    /// </summary>
    public bool VerifyRestorePoint(string restorePoint, TextWriter output);

    /// <summary>
    /// Installs the staged build over the installed one, keeps the previous
    /// bundle as the restore point and watches the new build start.
    /// </summary>
    public int Install(HostInstall install);

    /// <summary>
    /// Whether a host process still runs from the directory.
    /// </summary>
    public bool HostRunning(string destination);

    /// <summary>
    /// Stops the host processes running from the directory.
    /// </summary>
    public void StopHosts(string destination);
}
