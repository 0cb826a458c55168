/*
 * Reports that host upgrades cannot happen on this platform: the query members answer false, an
 * empty location or null, and the operations that would verify, stage, start or stop an installer,
 * request shutdown, pack or unpack fail with a PlatformNotSupportedException carrying one shared
 * message. Discarding a stage and reading the installed build succeed with nothing to do or no
 * result.
 */
namespace Taldenix.Agent.Host.Desktop.Platform;

using Taldenix.Agent.Host.Core.Updates;

sealed class UnsupportedHostUpgradePlatform : IHostUpgradePlatform {
    private const string Message = "Host upgrades are not implemented on this operating system.";

    public bool IsSupported => false;

    public string InstallLocation => string.Empty;

    public bool IsInstalledHost => false;

    public Task<HostUpgradeCandidate> VerifyCandidateAsync(
        string candidatePath,
        CancellationToken cancellationToken = default)
        => Unsupported<HostUpgradeCandidate>();

    public Task<HostUpgradeStage> StageAsync(
        Guid id,
        HostUpgradeCandidate candidate,
        CancellationToken cancellationToken = default)
        => Unsupported<HostUpgradeStage>();

    /// <summary>
    /// Discarding completes without error, since nothing can have been staged through this class.
    /// </summary>
    public Task DiscardStageAsync(
        Guid id,
        CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task<int> StartInstallerAsync(
        HostUpgradeStage stage,
        CancellationToken cancellationToken = default)
        => Unsupported<int>();

    public Task StopInstallerAsync(
        Guid id,
        int installerPid,
        CancellationToken cancellationToken = default)
        => Unsupported();

    /// <summary>
    /// Being void, this cannot hand back a faulted task, so the exception is thrown directly at the
    /// call site.
    /// </summary>
    public void RequestOrderlyShutdown(HostUpgradeStage stage)
        => throw new PlatformNotSupportedException(Message);

    public Task<string?> ReadInstalledBuildAsync(
        CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);

    public string? InstallActionName => null;

    public Task PackAsync(string archivePath, CancellationToken cancellationToken = default)
        => Unsupported();

    public Task UnpackAsync(
        string archivePath,
        string bundlePath,
        CancellationToken cancellationToken = default)
        => Unsupported();

    /// <summary>
    /// Both helpers return an already faulted task instead of throwing, so the exception surfaces
    /// when the caller awaits, not when it makes the call.
    /// </summary>
    private static Task Unsupported() => Task.FromException(new PlatformNotSupportedException(Message));

    private static Task<T> Unsupported<T>()
        => Task.FromException<T>(new PlatformNotSupportedException(Message));
}
