using System.Diagnostics;
using System.Globalization;
using Taldenix.Agent.Host.AppIdentity.MacOS;
using Taldenix.Agent.Host.Core.Updates;
using Serilog;

namespace Taldenix.Agent.Host.Core;

/// <summary>
/// A host upgrade that a helper finishes after this process exits: the helper verifies the
/// candidate against the installation, the candidate is copied into a stage outside the
/// installation, and the helper started with <c>install</c> waits for this process, swaps the
/// stage in and watches the new build start. A platform gives the copy, the archive form and
/// where the executable sits in an installation (MacHostUpgrade).
/// </summary>
public abstract partial class HelperHostUpgrade : IHostUpgradePlatform
{
    private readonly Func<string, bool> requestClose;
    private readonly ILogger logger;
    private readonly HostUpgradePlacement placement;

    /// <summary>The upgrade placed by <paramref name="placement"/>; <paramref name="requestClose"/> asks the application to quit, giving why.</summary>
    protected HelperHostUpgrade(Func<string, bool> requestClose, ILogger logger, HostUpgradePlacement placement)
    {
        ArgumentNullException.ThrowIfNull(requestClose);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(placement);
        this.requestClose = requestClose;
        this.logger = logger.ForContext<HelperHostUpgrade>();
        this.placement = placement;
    }

    /// <inheritdoc />
    public virtual bool IsSupported => true;

    /// <inheritdoc />
    public string InstallLocation => placement.InstallLocation;

    /// <summary>Whether this process runs the installed host's own executable.</summary>
    public bool IsInstalledHost => placement.ProcessPath.Length > 0 && string.Equals(
        Path.GetFullPath(placement.ProcessPath),
        Path.GetFullPath(Path.Combine(InstallLocation, InstalledExecutable)),
        StringComparison.Ordinal);

    /// <summary>The host executable, relative to the installation.</summary>
    protected abstract string InstalledExecutable { get; }

    /// <summary>The name the staged candidate is given inside its stage.</summary>
    protected abstract string CandidateName { get; }

    /// <summary>The directory the installer runs in, outside the installation it replaces.</summary>
    protected abstract string InstallerWorkingDirectory { get; }

    /// <inheritdoc />
    public abstract string InstallActionName { get; }

    /// <summary>The installed host's build, or null when no readable installation is there.</summary>
    public abstract Task<string?> ReadInstalledBuildAsync(CancellationToken cancellationToken = default);

    /// <inheritdoc />
    public abstract Task PackAsync(string archivePath, CancellationToken cancellationToken = default);

    /// <inheritdoc />
    public abstract Task UnpackAsync(string archivePath, string bundlePath, CancellationToken cancellationToken = default);

    /// <summary>Copies the candidate at <paramref name="source"/> to <paramref name="destination"/>.</summary>
    protected abstract Task CopyAsync(string source, string destination, CancellationToken cancellationToken);

    /// <summary>
    /// The helper's <c>verify</c> answers with three lines, the candidate's version and build and
    /// the installed build; anything else is its refusal.
    /// </summary>
    public async Task<HostUpgradeCandidate> VerifyCandidateAsync(string candidatePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(candidatePath);
        var (exitCode, output) = await RunAsync(placement.Helper, ["verify", candidatePath, InstallLocation], cancellationToken)
            .ConfigureAwait(false);
        var lines = output.Split('\n', StringSplitOptions.TrimEntries);
        if (exitCode != 0 || lines.Length != 3)
            throw new InvalidDataException(output.Length == 0 ? "The candidate was refused." : output);
        return new HostUpgradeCandidate(candidatePath, lines[0], lines[1], lines[2]);
    }

    /// <summary>Copies the candidate into a stage of its own in the upgrades folder.</summary>
    public async Task<HostUpgradeStage> StageAsync(Guid id, HostUpgradeCandidate candidate, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        var root = StageRoot(id);
        if (Directory.Exists(root))
            Directory.Delete(root, recursive: true);
        Directory.CreateDirectory(root);
        var staging = Path.Combine(root, CandidateName);
        try
        {
            await CopyAsync(candidate.CandidatePath, staging, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Directory.Delete(root, recursive: true);
            throw;
        }

        return new HostUpgradeStage(id, InstallLocation, candidate.Version, candidate.Build, candidate.PreviousBuild, root, staging,
            placement.ProcessId);
    }

    /// <inheritdoc />
    public Task DiscardStageAsync(Guid id, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var root = StageRoot(id);
        if (Directory.Exists(root))
            Directory.Delete(root, recursive: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts the helper's <c>install</c>, which outlives this process: the parent it waits for,
    /// the installation, the stage, the build, the upgrade, the status folder and the restore point.
    /// </summary>
    public Task<int> StartInstallerAsync(HostUpgradeStage stage, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stage);
        cancellationToken.ThrowIfCancellationRequested();
        var start = new ProcessStartInfo(placement.Helper) { UseShellExecute = false, WorkingDirectory = InstallerWorkingDirectory };
        foreach (var argument in new[] { "install", stage.ParentPid.ToString(CultureInfo.InvariantCulture), stage.Destination,
            stage.StagingPath, stage.Build, stage.Id.ToString("D"), placement.UpgradesDirectory, RestorePoint(stage.Destination) })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("The install helper did not start.");
        logger.Information("Host upgrade {UpgradeId}: the install helper {HelperProcessId} waits for process {ProcessId}",
            stage.Id, process.Id, stage.ParentPid);
        return Task.FromResult(process.Id);
    }

    /// <summary>Ends an installer still running; one that already ended is left as it is.</summary>
    public Task StopInstallerAsync(Guid id, int installerPid, CancellationToken cancellationToken = default)
    {
        try
        {
            using var process = Process.GetProcessById(installerPid);
            process.Kill();
            logger.Information("Host upgrade {UpgradeId}: stopped the install helper {HelperProcessId}", id, installerPid);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
        }

        return Task.CompletedTask;
    }

    /// <summary>Asks the application to quit so the waiting installer can begin.</summary>
    public void RequestOrderlyShutdown(HostUpgradeStage stage)
    {
        ArgumentNullException.ThrowIfNull(stage);
        if (!requestClose($"installing Taldenix {stage.Version} ({stage.Build})"))
            logger.Warning("Host upgrade {UpgradeId}: the quit was not started here; the installer waits for this process to exit", stage.Id);
    }

    /// <summary>Runs a tool to its end, giving its exit code and its trimmed output.</summary>
    protected async Task<(int, string)> RunAsync(string executable, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        var result = await MacAppBundle.RunProcessAsync(executable, arguments, null, cancellationToken).ConfigureAwait(false);
        return (result.ExitCode, result.Output);
    }

    private string StageRoot(Guid id) => Path.Combine(placement.UpgradesDirectory, $"stage-{id:D}");

    /// <summary>
    /// Where the installation being replaced is kept while a candidate installs, beside the
    /// application folder, so a candidate that does not install is restored from it.
    /// </summary>
    public static string RestorePoint(string application)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(application);
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(application));
        return Path.Combine(Path.GetDirectoryName(full)!, ".taldenix-restore-point", Path.GetFileName(full));
    }
}
