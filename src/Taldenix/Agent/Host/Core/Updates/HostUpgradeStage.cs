namespace Taldenix.Agent.Host.Core.Updates;

/// <summary>
/// Everything the detached switch needs after this process exits: where the
/// current build lives, the verified candidate tree, the build swap identity,
/// and the parent PID the subprocess waits on before rename/swap/restart.
/// </summary>
public sealed record HostUpgradeStage(
    System.Guid Id,
    string Destination,
    string Version,
    string Build,
    string PreviousBuild,
    string StageRoot,
    string StagingPath,
    int ParentPid);
