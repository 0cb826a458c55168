namespace Taldenix.Agent.Host.Hosting;

/// <summary>
/// The side effects behind the install helper: waiting for a process,
/// verifying bundles, checking and stopping hosts, swapping directories and
/// starting the installation.
/// </summary>
public interface IHostInstallSteps
{
    /// <summary>
    /// Blocks until the process exits.
    /// </summary>
    void WaitForExit(int pid);

    /// <summary>Null when the staged bundle passes; otherwise the failed check.</summary>
    string? VerifyStaged(string staging, string destination, string build);

    /// <summary>
    /// Problems found during verification are written to output, which here is the helper log.
    /// </summary>
    bool VerifyRestorePoint(string restorePoint, TextWriter output);

    bool HostRunning(string destination);

    void StopHosts(string destination);

    /// <summary>
    /// Trades the two directory entries; false means neither path changed.
    /// </summary>
    bool Exchange(string first, string second);

    /// <summary>
    /// Returns false when the installation could not be started.
    /// </summary>
    bool Open(string destination);
}
