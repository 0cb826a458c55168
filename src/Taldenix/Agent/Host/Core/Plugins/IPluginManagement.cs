using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Public control surface for the core's supported public integrations.
/// </summary>
/// <remarks>
/// Install/update state is core-owned while each plugin keeps its own configuration
/// namespace. Admin UI, CLI commands, or tests may consume this service.
/// Mutations are serialized in the order the core receives them.
/// Activation happens only during startup initialization. The core never applies a
/// new selection to an already-serving integration. After a host update is committed,
/// startup still applies activation only from the final prepared source set;
/// mismatched activation/provider diagnostics are discarded and rebuilt at that point.
/// </remarks>
public interface IPluginManagement : IPluginManager, IPluginManagementLifecycle
{
    /// <summary>
    /// Restarts only discovered features that depend on this exact core, after
    /// its service generation has published.
    /// </summary>
    Task<ImmutableArray<PluginActivationResult>> RestoreCoreDependentsAsync(
        CoreDependentRestoration request,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Serialized startup and update operations that are not public plugin actions.
/// </summary>
public interface IPluginManagementLifecycle : IAsyncDisposable
{
    /// <summary>
    /// Performs core-owned startup safety before any startup-due plugin loads.
    /// </summary>
    Task PrepareStartupAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Activates eligible plugins and enables future management calls for the
    /// same startup session.
    /// </summary>
    Task<ImmutableArray<PluginActivationResult>> ActivateStartupAsync(
        PluginGenerationFactory factory,
        Action<PluginStartupLoading>? loading = null);

    /// <summary>
    /// Finishes serialized startup behind the already-activated startup set.
    /// </summary>
    Task CompleteStartupAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes management for host installation, waits for active management,
    /// preserves provider fences, and disables old discoveries. Dispose ends this session;
    /// after restart, Activate discovery awakens compatible embedded defaults.
    /// </summary>
    Task PrepareHostInstallAsync(
        Guid hostUpgradeId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Throws when the current task would synchronously wait for shutdown from inside plugin work.
    /// </summary>
    void ThrowIfShutdownReentrant();
}
