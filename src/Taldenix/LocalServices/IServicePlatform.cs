using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.LocalServices;

/// <summary>
/// Provides the runtime operations used by the generic installation and service.
/// </summary>
public interface IServicePlatform
{
    /// <summary>
    /// Installs the family service.
    /// </summary>
    /// <param name="installation">The package preference.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The family registration.</returns>
    Task<ServiceRegistration?> InstallAsync(
        ServicePackageInstallation installation,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens the durable installation and launch gate for one family.
    /// </summary>
    /// <param name="registration">The family registration.</param>
    /// <returns>The installation gate.</returns>
    IServiceInstallation OpenInstallation(ServiceRegistration registration);

    /// <summary>
    /// Opens and verifies an existing store without launching or recovering the family.
    /// </summary>
    /// <param name="registration">The family registration.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The disposable store inspection, or <see langword="null"/> when no store exists.</returns>
    Task<IServiceStoreInspection?> TryInspectStoppedStoreAsync(
        ServiceRegistration registration,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Durably publishes one family's typed startup-failure record.
    /// </summary>
    /// <param name="start">The validated service start.</param>
    /// <param name="failure">The system-owned startup failure.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task WriteStartupFailureAsync(
        ServiceStart start,
        ServiceStartupFailure failure,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Tries to own service state, or returns <see langword="null"/> when already owned.
    /// </summary>
    /// <param name="start">The validated service start.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The service owner, or <see langword="null"/>.</returns>
    Task<IServiceOwner?> TryOwnAsync(ServiceStart start, CancellationToken cancellationToken = default);

    /// <summary>
    /// Waits until a physically stopped store has no current platform ownership.
    /// </summary>
    /// <param name="pluginData">The stopped family store.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task WaitUntilStoppedAsync(string pluginData, CancellationToken cancellationToken = default);
}
