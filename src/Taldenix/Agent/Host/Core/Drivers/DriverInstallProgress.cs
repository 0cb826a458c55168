namespace Taldenix.Agent.Host.Core.Drivers;

/// <summary>
/// Progress of acquiring one variant's driver: the staged phases a driver store goes
/// through, with byte counts only while a download is actually transferring (Total 0
/// otherwise, and in detection, where sizes are unknown). The same shape whether the
/// driver installs immediately, is ordered for a pending offer, or downloads automatically.
/// </summary>
/// <param name="Phase">The current acquisition phase.</param>
/// <param name="Received">Bytes transferred so far in <see cref="DriverInstallPhase.Downloading"/>; 0 otherwise.</param>
/// <param name="Total">The full byte size while
/// <see cref="DriverInstallPhase.Downloading"/>; 0 otherwise.</param>
public sealed record DriverInstallProgress(DriverInstallPhase Phase, long Received, long Total);
