namespace Taldenix.Agent.Host.Core.Updates;

/// <summary>A host upgrade that was rolled back: which upgrade and build, why, where its log is, and when the swap and the rollback happened.</summary>
public sealed record HostRollback(Guid UpgradeId, string Build, string Reason, string LogPath, DateTimeOffset SwappedAt, DateTimeOffset RolledBackAt)
{

}
