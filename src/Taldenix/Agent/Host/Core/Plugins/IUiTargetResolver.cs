/*
 * Declares a resolver that finds UI target snapshots, either for one Avalonia control or through a
 * query. It also notifies listeners of changes.
 */
using Avalonia.Controls;

using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Core-module service for resolving plugin UI target snapshots.
/// </summary>
public interface IUiTargetResolver : IChangeNotifier
{
    /// <summary>
    /// The nullable result allows for a control that resolves to no snapshot.
    /// </summary>
    Task<UiTargetSnapshot?> ResolveAsync(
        Control control,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The optional attachment id defaults to null.
    /// </summary>
    Task<IReadOnlyList<UiTargetSnapshot>> QueryAsync(
        UiTargetQuery query,
        Guid? excludedAttachmentId = null,
        CancellationToken cancellationToken = default);
}
