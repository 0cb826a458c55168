using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Taldenix.Agent.Host.Hosting;

// Installs a verified build over the installed bundle and keeps the previous
// bundle as a restore point. It waits for the parent process, verifies the
// staged bundle once more, swaps the two trees and starts the new build. Then
// it either admits the build or swaps back and logs in one line why.
//
// The swap and the start are platform points and stand behind an interface.
// The waiting and watching around them work through that interface, a clock
// and a sleep, so they can be exercised without a filesystem or a process.
public sealed class HostInstallWatch
(
    IHostInstallSteps steps,
    TimeProvider time,
    Action<TimeSpan> sleep
)
{
    /// <summary>
    /// Poll paces the watch loop; StoppedLimit is the grace after the host was last seen running,
    /// and ReadyLimit counts from the swap, not from the start.
    /// </summary>
    public static readonly TimeSpan Poll = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan StoppedLimit = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan ReadyLimit = TimeSpan.FromMinutes(5);

    // The rollback line's reason when the new build stops or cannot start.
    public const string StoppedReason = "stopped before it was ready";

    /// <summary>
    /// Built from ReadyLimit with the invariant culture, so five minutes reads "was not ready
    /// within 5 minutes" on every machine.
    /// </summary>
    public static string NotReadyReason { get; } =
        $"was not ready within {ReadyLimit.TotalMinutes.ToString(CultureInfo.InvariantCulture)} minutes";

    /// <summary>
    /// Trailing whitespace goes first so a final period before a newline is also dropped; the
    /// caller adds its own period.
    /// </summary>
    public static string CheckReason(string check) =>
        $"did not pass its check: {check.TrimEnd().TrimEnd('.')}";

    /// <summary>
    /// Returns 0 when the new build serves, 1 otherwise. Each outcome is
    /// noted as one line in the helper's log.
    /// </summary>
    public int Run(HostInstall install)
    {
        ArgumentNullException.ThrowIfNull(install);

        // The helper log lives in the status directory, which must exist before the writer opens.
        Directory.CreateDirectory(install.StatusDirectory);
        // AutoFlush keeps every noted line on disk even if the helper is killed mid-install.
        using var log = new StreamWriter(
            HostInstallFiles.HelperLog(install.StatusDirectory, install.UpgradeId), append: true)
            { AutoFlush = true };

        // Nothing may work the directory while its files are replaced, so
        // the parent process is waited for first.
        steps.WaitForExit(install.ParentPid);

        // A staged bundle that fails verification is never installed; the
        // current installation stays untouched.
        if (steps.VerifyStaged(install.Staging, install.Destination, install.Build)
            is { } check)
        {
            var reason = $"The staged build {CheckReason(check)}.";
            Note(log, $"{reason} Nothing was swapped.");
            HostInstallFiles.WriteText(
                HostInstallFiles.Failed(install.StatusDirectory, install.UpgradeId), reason);
            steps.Open(install.Destination);
            return 1;
        }

        // A host running from the directory would hold its files; leave it
        // untouched, with the previous build still serving.
        if (steps.HostRunning(install.Destination))
        {
            Note(log, "A host still runs from the installed bundle; nothing was swapped.");
            return 1;
        }

        // One directory entry traded for another, so the previous bundle
        // comes back under the staging name.
        if (!steps.Exchange(install.Destination, install.Staging))
        {
            Note(log, "The swap did not happen; the previous build stays.");
            steps.Open(install.Destination);
            return 1;
        }

        // The old bundle, whole, is the restore point.
        KeepRestorePoint(install, log);

        // The swap time anchors ReadyLimit and is recorded so the rollback record can report both
        // times.
        var swapped = time.GetUtcNow();
        HostInstallFiles.WriteSwap(
            install.StatusDirectory, new HostSwapRecord(install.UpgradeId, swapped));
        Note(log, $"Build {install.Build} is installed; the previous build is the restore point.");

        // A new build that cannot be started is rolled back.
        if (!steps.Open(install.Destination))
        {
            // A build that does not start gets the same reason as one that stops early.
            return RollBack(install, swapped, StoppedReason, log);
        }

        return Watch(install, swapped, log);
    }

    /// <summary>
    /// Waits for the new build to admit itself: admission leaves its record,
    /// a failed check leaves its reason, and a process that stops before
    /// either is given a short grace before the rollback.
    /// </summary>
    private int Watch(HostInstall install, DateTimeOffset swapped, StreamWriter log)
    {
        // Serving and Failed are the records the new build writes about itself; the watch only
        // reads them.
        var served = HostInstallFiles.Serving(install.StatusDirectory, install.UpgradeId);
        var failed = HostInstallFiles.Failed(install.StatusDirectory, install.UpgradeId);
        // Despite its name, this holds the last time the host was seen running; it stays null
        // until then, so a host never seen running falls to ReadyLimit.
        DateTimeOffset? sawExit = null;

        while (true)
        {
            // Admission wins over everything else, even a failure record or an expired limit seen
            // in the same pass.
            if (File.Exists(served))
            {
                Note(log, $"Build {install.Build} serves.");
                return 0;
            }

            var now = time.GetUtcNow();
            var running = steps.HostRunning(install.Destination);
            if (running)
            {
                sawExit = now;
            }

            // Not running with a standing failure record is a verdict: the
            // process wrote why before it gave up.
            var check = HostInstallFiles.ReadText(failed);
            // A failure record only counts once the process is down; while it still runs it may
            // yet admit itself.
            if (!running && check is not null)
            {
                return RollBack(install, swapped, CheckReason(check), log);
            }

            // A failure record may appear just after the process stops, so the grace lets it land
            // before the generic reason is used.
            if (!running && sawExit is { } died && now - died >= StoppedLimit)
            {
                return RollBack(install, swapped, StoppedReason, log);
            }

            if (now - swapped >= ReadyLimit)
            {
                // At the deadline a standing failure record gives the more specific reason even if
                // the process still runs.
                return RollBack(
                    install, swapped, check is null ? NotReadyReason : CheckReason(check), log);
            }

            sleep(Poll);
        }
    }

    /// <summary>
    /// The new build failed: verify the restore point, swap it back in, start
    /// it and record the outcome. Returns the helper's failure code, because
    /// the update did not happen.
    /// </summary>
    private int RollBack(
        HostInstall install, DateTimeOffset swapped, string reason, StreamWriter log)
    {
        Note(log, $"Build {install.Build} {reason}.");

        // The restore point is verified like any other candidate before it
        // is swapped back in.
        if (!steps.VerifyRestorePoint(install.RestorePoint, log))
        {
            // Without a verified restore point the new build stays, and the helper still reports
            // failure.
            Note(log, "No usable restore point; the new build stays.");
            HostInstallFiles.WriteText(
                HostInstallFiles.NoRestore(install.StatusDirectory, install.UpgradeId),
                "No usable restore point; the new build stays.");

            // If no host runs from the destination, start it once more.
            if (!steps.HostRunning(install.Destination))
            {
                steps.Open(install.Destination);
            }

            return 1;
        }

        // Whatever the new build left running may still hold files in the
        // current directory; the swap back needs it down first.
        steps.StopHosts(install.Destination);

        // Exchange puts the new build at the restore path and the previous build back at the
        // destination.
        if (!steps.Exchange(install.Destination, install.RestorePoint))
        {
            Note(log, "The swap back did not happen; the new build stays.");
            HostInstallFiles.WriteText(
                HostInstallFiles.NoRestore(install.StatusDirectory, install.UpgradeId),
                "The swap back did not happen; the new build stays.");
            steps.Open(install.Destination);
            return 1;
        }

        var rolledBack = time.GetUtcNow();
        HostInstallFiles.WriteRollback(
            install.StatusDirectory,
            new HostRollbackRecord(
                install.UpgradeId,
                install.Build,
                reason,
                HostInstallFiles.ApplicationLog(install.StatusDirectory, time.GetLocalNow()),
                swapped,
                rolledBack,
                false));
        Note(log, "The previous build is back.");
        steps.Open(install.Destination);
        return 1;
    }

    /// <summary>
    /// The previous bundle sits at the staging path; park it as the restore
    /// point. An older restore point is exchanged out and then deleted.
    /// </summary>
    private void KeepRestorePoint(HostInstall install, StreamWriter log)
    {
        try
        {
            // Directory.Move and Exchange need the restore point's parent to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(install.RestorePoint)!);
            if (Path.Exists(install.RestorePoint))
            {
                // Exchanging keeps a restore point at its path at every moment; the older one
                // lands at the staging path and is deleted.
                if (!steps.Exchange(install.RestorePoint, install.Staging))
                {
                    Note(log, "The restore point could not be replaced.");
                    // The previous build then stays at the staging path and the older restore
                    // point remains the one used for rollback.
                    return;
                }
                Directory.Delete(install.Staging, recursive: true);
            }
            else
            {
                Directory.Move(install.Staging, install.RestorePoint);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without a restore point there is nothing to roll back to; the
            // rollback then fails at the step that needs it.
            Note(log, $"The restore point could not be kept: {ex.Message}");
        }
    }

    /// <summary>
    /// Each line starts with a round-trip UTC timestamp, so log lines sort by time.
    /// </summary>
    private void Note(StreamWriter log, string line) =>
        log.WriteLine($"{time.GetUtcNow().ToString("O", CultureInfo.InvariantCulture)} {line}");
}
