using Taldenix.Agent.Host.Hosting;

namespace Taldenix.Agent.Host.Core.Updates;

/// <summary>
/// The rollback records the install swapper leaves in the host-upgrades folder, as the shell
/// shows them: each rollback is told once, and marked shown only after it was displayed.
/// </summary>
public sealed class HostRollbackNotice(string statusDirectory)
{
    /// <summary>The folder the swapper writes its swap, rollback and outcome files to.</summary>
    public string StatusDirectory { get; } = statusDirectory;

    /// <summary>The rollback of one upgrade, or null when it was not rolled back.</summary>
    public HostRollback? Read(Guid upgradeId) => From(HostInstallFiles.ReadRollback(StatusDirectory, upgradeId));

    /// <summary>The latest rollback not yet shown, or null.</summary>
    public HostRollback? ReadUnshown() => From(HostInstallFiles.ReadRollbacks(StatusDirectory)
        .Where(record => !record.Shown)
        .MaxBy(record => record.RolledBackAt));

    /// <summary>Records that the rollback of <paramref name="upgradeId"/> was shown, so it is not shown again.</summary>
    public void MarkShown(Guid upgradeId)
    {
        if (HostInstallFiles.ReadRollback(StatusDirectory, upgradeId) is { Shown: false } record)
            HostInstallFiles.WriteRollback(StatusDirectory, record with { Shown = true });
    }

    /// <summary>The notice text for a rollback.</summary>
    public static string Body(HostRollback rollback)
    {
        ArgumentNullException.ThrowIfNull(rollback);
        return $"Build {rollback.Build} did not start correctly, so the previous build was restored. {rollback.Reason} Details are in {rollback.LogPath}.";
    }

    private static HostRollback? From(HostRollbackRecord? record) => record is null
        ? null
        : new HostRollback(record.UpgradeId, record.Build, record.Reason, record.LogPath, record.SwappedAt, record.RolledBackAt);
}

/// <summary>
/// What the upgrade coordinator needs to finish or undo a swap: the swapper's status files, the
/// check that the freshly started host serves (null when it does, else why not), and the forced
/// exit of a host that cannot serve.
/// </summary>
public sealed record HostInstallRecovery(
    HostRollbackNotice Status,
    Func<CancellationToken, Task<string?>> ServeCheck,
    Action Exit);
