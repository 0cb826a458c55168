namespace Taldenix.Agent.Host.Hosting;

/// <summary>
/// Everything the installer changes the host installation on.
/// </summary>
/// <param name="ParentPid">The host the installer quits and relaunches.</param>
/// <param name="Destination">The host installation directory relaunched.</param>
/// <param name="Staging">The staged candidate application directory gaining the installation.</param>
/// <param name="Build">The build number recorded for the perceived version.</param>
/// <param name="UpgradeId">The record tying the relaunch to its install-finished result.</param>
/// <param name="StatusDirectory">The status directory the install's result is written to.</param>
/// <param name="RestorePoint">
/// The installation being replaced, moved to a backup a candidate that will not install and
/// relaunch is restored from.
/// </param>
public sealed record HostInstall(
    int ParentPid,
    string Destination,
    string Staging,
    string Build,
    Guid UpgradeId,
    string StatusDirectory,
    string RestorePoint);
