using System;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Core.Updates
{
/// <summary>The operator-visible host-upgrade state.</summary>
public enum HostUpgradeState
{
    Staged,
    WaitingForDrain,
    ShutdownRequested,
    Started,
    Failed,
    Checking,
    RolledBack
}

/// <summary>
/// Platform port for a host upgrade. Callers stop services and wait for the published drain state before
/// invoking it; this interface only verifies, stages, starts the installer, and reports orderly shutdown.
/// </summary>
public interface IHostUpgradePlatform
{
    /// <summary>
    /// Indicates whether upgrades can run on this platform at all.
    /// </summary>
    bool IsSupported { get; }
    string InstallLocation { get; }
    bool IsInstalledHost { get; }

    /// <summary>
    /// A candidate exposing neither the install action nor apply-install verifies as not
    /// installable.
    /// </summary>
    Task<HostUpgradeCandidate> VerifyCandidateAsync(string candidatePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Staging takes a candidate that verification has already returned; the id ties the stage to
    /// the upgrade so it can be discarded later.
    /// </summary>
    Task<HostUpgradeStage> StageAsync(Guid id, HostUpgradeCandidate candidate, CancellationToken cancellationToken = default);
    Task DiscardStageAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Callers must have stopped services and reached the published drain state first; the returned
    /// process id is what stopping the installer later needs.
    /// </summary>
    Task<int> StartInstallerAsync(HostUpgradeStage stage, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the upgrade id together with the process id returned when the installer started.
    /// </summary>
    Task StopInstallerAsync(Guid id, int installerPid, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only reports orderly shutdown for the given stage; draining is the caller's job.
    /// </summary>
    void RequestOrderlyShutdown(HostUpgradeStage stage);
    /// <summary>
    /// Reads the installed-build marker a freshly staged host writes before it answers
    /// install-complete.
    /// </summary>
    Task<string> ReadInstalledBuildAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Name of the host's internal install action - the authenticated in-band verb a fresh staged
    /// host answers with <c>install-complete</c> after it has written its installed-build marker.
    /// Executable-format specific; applied to a candidate archive before it is published, and a
    /// candidate exposing neither this action nor <c>apply-install</c> verifies as not installable.
    /// </summary>
    string InstallActionName { get; }

    /// <summary>
    /// Package the staged executable as the platform-native candidate artefact at
    /// <paramref name="archivePath"/>. The .NET ZIP host ships as a zip; the native-AOT host
    /// ships as a tarball (it relies on the Unix execute bit, which a zip does not carry on Linux).
    /// </summary>
    Task PackAsync(string archivePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unpack a verified platform-native candidate artefact at <paramref name="archivePath"/> into
    /// the empty directory <paramref name="bundlePath"/>.
    /// </summary>
    Task UnpackAsync(string archivePath, string bundlePath, CancellationToken cancellationToken = default);
}
}
