/*
 * Registers a fallback singleton for each platform seam the host consumes, plus the fallback
 * classes themselves, so the container can resolve every seam on any operating system. A platform
 * overrides a default by registering its own implementation after Add runs; with
 * Microsoft.Extensions.DependencyInjection the last registration of a service type is the one
 * resolved as a single instance. The fallbacks differ in how they decline: notifications return an
 * Unavailable receipt, opening and revealing fail with faulted tasks after validating their
 * arguments, and the upgrade record store reads as empty while refusing writes.
 */
namespace Taldenix.Agent.Host.Desktop.Platform;

using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Diagnostics;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Extensions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Updates;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Host.Infrastructure.Plugins;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// The platform-neutral fallback services every platform uses until its own
/// implementation of the shared contract is registered. Each one refuses
/// loudly rather than doing nothing: the caller learns the capability is
/// absent instead of observing a silent no-op. A platform that gains one of
/// these capabilities overrides it by registering an implementation of
/// the contract after these defaults are added.
/// </summary>
static class UnsupportedPlatformServices {
    internal static void Add(IServiceCollection services) {
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton<IFileMetadata, UnsupportedFileMetadata>();
        services.AddSingleton<IFileTrash, UnsupportedFileTrash>();
        services.AddSingleton<INativeImageInspector, UnsupportedNativeImageInspector>();
        services.AddSingleton<IAttachmentPreviewEncoder, UnsupportedAttachmentPreviewEncoder>();
        services.AddSingleton<ILoginShellPathDiscovery, InheritedPathDiscovery>();
        services.AddSingleton<ICommandShell, UnsupportedCommandShell>();
        services.AddSingleton<ITerminalShell, UnsupportedTerminalShell>();
        services.AddSingleton<ISystemNotificationTransport, UnavailableSystemNotifications>();
        services.AddSingleton<IDockBadge, NoDockBadge>();
        // The factory supplies the explanatory message to the constructor, which the container
        // could not provide by itself.
        services.AddSingleton<ICommandSandboxProvider>(_ => new UnavailableCommandSandboxProvider(
            "Local shell commands are unavailable because this operating system has" +
            " no command sandbox provider."));
        // IExternalBrowser and IExternalOpen resolve the same object.
        services.AddSingleton<UnsupportedExternalBrowser>();
        // Forwarding both interfaces through the concrete registration is what makes them share
        // one instance; two separate AddSingleton calls mapping each interface to the class would
        // build two objects.
        services.AddSingleton<IExternalBrowser>(provider => provider.GetRequiredService<UnsupportedExternalBrowser>());
        services.AddSingleton<IExternalOpen>(provider => provider.GetRequiredService<UnsupportedExternalBrowser>());
        services.AddSingleton<IFolderReveal, UnsupportedFolderReveal>();
        services.AddSingleton<IForegroundKeeper, NoForegroundKeeper>();
        services.AddSingleton<IIdleSleepActivity, NoIdleSleepActivity>();
        services.AddSingleton<IAppMenu, NoAppMenu>();
        services.AddSingleton<IPythonSearch, NoPythonSearch>();
        services.AddSingleton<ICrashReports, NoCrashReports>();
        services.AddSingleton<INativeHangSampler, NoNativeHangSampler>();
        services.AddSingleton<INativeShellDialog, UnsupportedNativeShellDialog>();
        services.AddSingleton<IApplicationRelauncher, UnsupportedApplicationRelauncher>();
        services.AddSingleton<IHostUpgradeRecordStore, UnsupportedHostUpgradeRecordStore>();
        services.AddSingleton<IHostUpgradePlatform, UnsupportedHostUpgradePlatform>();
        services.AddSingleton<IWindowVisibility, UnknownWindowVisibility>();
        services.AddSingleton<IImmediateExit, FailFastImmediateExit>();
        // Registered as a ready-made instance rather than a type for the container to construct.
        services.AddSingleton(DriverPrerequisites.Unsupported);
    }
}

/// <summary>
/// The transport fallback. Returning an unavailable receipt keeps callers
/// working on every platform instead of throwing whenever one notifies.
/// </summary>
sealed class UnavailableSystemNotifications : ISystemNotificationTransport {
    public Task<NotificationResult> NotifyAsync(
        SystemNotification notification,
        CancellationToken cancellationToken = default) {
        // The argument is checked before cancellation, and both checks throw synchronously rather
        // than returning a faulted task, so a null notification raises ArgumentNullException even
        // with a cancelled token.
        ArgumentNullException.ThrowIfNull(notification);
        cancellationToken.ThrowIfCancellationRequested();
        // Callers receive a normal completed result with Unavailable status and a reason, never an
        // exception, for any non-null notification.
        return Task.FromResult(new NotificationResult(
            NotificationStatus.Unavailable,
            "System notifications are not implemented on this operating system."));
    }
}

sealed class UnsupportedExternalBrowser : IExternalBrowser, IExternalOpen {
    /// <summary>
    /// Answers false, so callers asking whether an address can be opened without giving up the
    /// screen get a no.
    /// </summary>
    public bool CanOpenWithoutScreen => false;

    public Task OpenAsync(Uri address, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(address);
        cancellationToken.ThrowIfCancellationRequested();
        // Bad arguments and cancellation throw at the call; the unsupported case only appears when
        // the returned task is awaited.
        return Task.FromException(new PlatformNotSupportedException(
            "Opening an address outside the application is not implemented on this operating system."));
    }

    /// <summary>
    /// The giveScreen flag is ignored; delegating keeps the same validation and the same faulted
    /// result as the two-argument overload.
    /// </summary>
    public Task OpenAsync(
        Uri address,
        bool giveScreen,
        CancellationToken cancellationToken = default)
        => OpenAsync(address, cancellationToken);
}

sealed class UnsupportedFolderReveal : IFolderReveal {
    /// <summary>
    /// The label is answered normally even though RevealAsync cannot succeed.
    /// </summary>
    public string ActionLabel => "Show folder";

    public Task RevealAsync(string path, CancellationToken cancellationToken = default) {
        // Null, empty and whitespace-only paths are rejected before the cancellation check.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromException(new PlatformNotSupportedException(
            "Showing a folder in the file manager is not implemented on this operating system."));
    }
}

/// <summary>
/// Reading and deleting accept absence; writing and archiving refuse loudly.
/// </summary>
sealed class UnsupportedHostUpgradeRecordStore : IHostUpgradeRecordStore {
    private const string Message =
        "Host upgrades are not implemented on this operating system.";

    /// <summary>
    /// A null result tells callers there is no current upgrade record.
    /// </summary>
    public Task<HostUpgradeRecord?> ReadCurrentAsync(
        CancellationToken cancellationToken = default)
        => Task.FromResult<HostUpgradeRecord?>(null);

    public Task WriteCurrentAsync(
        HostUpgradeRecord record,
        CancellationToken cancellationToken = default)
        => Task.FromException(new PlatformNotSupportedException(Message));

    /// <summary>
    /// Deleting succeeds for any id because no record can exist to remove.
    /// </summary>
    public Task DeleteCurrentAsync(
        Guid id,
        CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>
    /// Archiving fails like writing, since there is no store to keep the record in.
    /// </summary>
    public Task ArchiveAsync(
        HostUpgradeRecord record,
        CancellationToken cancellationToken = default)
        => Task.FromException(new PlatformNotSupportedException(Message));

    /// <summary>
    /// Returns null for every id, matching a store that never held anything.
    /// </summary>
    public Task<HostUpgradeRecord?> ReadArchivedAsync(
        Guid id,
        CancellationToken cancellationToken = default)
        => Task.FromResult<HostUpgradeRecord?>(null);
}
