using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Host-owned public read-and-notify shell over authoritative core-upgrade tours.
/// </summary>
public interface ICoreUpgradeStatus : IChangeNotifier
{
    /// <summary>
    /// Current application-scoped run identity.
    /// </summary>
    Guid RunId { get; }

    /// <summary>
    /// Loads one detached tour snapshot.
    /// </summary>
    Task<CoreUpgradeOperation> GetAsync(Guid operationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists detached tour snapshots oldest application sequence first.
    /// </summary>
    Task<ImmutableArray<CoreUpgradeOperation>> ListAsync(string roleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Current detached core-switch progress snapshot.
    /// </summary>
    CoreSwitchProgress Switch { get; }

    /// <summary>
    /// Sync notification for <see cref="Switch"/> transitions.
    /// </summary>
    IChangeNotifier SwitchChanges { get; }

    /// <summary>
    /// Current detached recovery tour, when one exists.
    /// </summary>
    PluginSetAsideValue SetAside { get; }
}
