namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Where a helper-finished host upgrade works: the installation it replaces, the running host's
/// executable and process id, the helper that installs after this process exits, and the folder
/// the stages and the install's status files are kept in.
/// </summary>
public sealed record HostUpgradePlacement(
    string InstallLocation,
    string ProcessPath,
    int ProcessId,
    string Helper,
    string UpgradesDirectory);
