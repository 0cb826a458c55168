namespace Taldenix.Agent.Host.Hosting;

/// <summary>
/// The breadcrumb the installer leaves in its status directory when its renames commit the
/// candidate into the slot, explaining the slot's file-level state to the relaunch that follows.
/// </summary>
/// <param name="UpgradeId">The record tying the swap to its install-finished result.</param>
/// <param name="SwappedAt">The instant, UTC, the renames committed.</param>
public sealed record HostSwapRecord(
    Guid UpgradeId,
    DateTimeOffset SwappedAt);
