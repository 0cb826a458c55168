/*
 * Implements the macOS side of a service's lifecycle. It installs a packaged catalog, lets a
 * client connect to or launch the service process, and lets the service itself take ownership of
 * its runtime and store directories and publish a listener. Ownership rests on MacServiceOwner's
 * two file locks. TryOwnAsync and TryInspectStoppedStoreAsync both acquire those locks and hand
 * them to a wrapper whose disposal releases them. Launch bookkeeping lives in ServiceLaunchBudget
 * files under the runtime path, and startup diagnostics go through ServiceStartupFiles. Each
 * operation creates its own MacServiceFileSystem.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices.Platform.MacOS;

/// <summary>Drives one selected service attempt on macOS.</summary>
public sealed class ServicePlatform : IServicePlatform
{
    /// <summary>Creates the platform driver for the current product process.</summary>
    public ServicePlatform() { }

    /// <summary>Opens the installation facilities for a registered service.</summary>
    public IServiceInstallation OpenInstallation(ServiceRegistration registration) => new Installation(registration);

    /// <summary>Acquires both service locks and exposes packaged launch artifacts to ServiceCore.</summary>
    public async Task<IServiceOwner?> TryOwnAsync(ServiceStart start, CancellationToken cancellationToken = default)
    {
        using ServicePackageCache cache = ServicePackageCache.Open(new MacServiceFileSystem(), start.PackageCachePath);
        // The launch pin is adopted before any lock is taken. The finally block releases it on
        // every path except a successful hand-off to Owner.
        ServicePackagePin pin = await cache.AdoptLaunchPinAsync(start.BuildDigest, cancellationToken).ConfigureAwait(false);
        MacServiceOwner? owner = null;
        try
        {
            // A null result means another process holds the runtime family lock. A
            // StoreInUseException escapes instead when the family lock is free but the store lock
            // is held.
            owner = MacServiceOwner.TryAcquire(start.RuntimePath, start.StorePath);
            using ServiceLaunchBudget budget = new(new MacServiceFileSystem(), start.RuntimePath);
            if (owner is null)
            {
                // Losing the ownership race is recorded as a normal exit for this attempt before
                // null is returned.
                await budget.RecordExitAsync(start.AttemptId, true, cancellationToken).ConfigureAwait(false);
                return null;
            }
            ServiceStartupState startup;
            using (IServicePackageLease catalog = await cache.AcquireCatalogAsync(cancellationToken).ConfigureAwait(false))
            {
                // Under the catalog lease, if the preferred build has moved away from this start's
                // digest, the method returns null. The finally block then releases both locks and
                // the pin.
                if (cache.Preferred() != start.BuildDigest)
                    return null;
                using ServiceDirectory operation = new MacServiceFileSystem().OpenPrivateDirectory(Path.GetDirectoryName(start.RuntimePath)!);
                // Startup state is read from the parent of the runtime path, not from the runtime
                // directory itself.
                startup = ServiceStartupFiles.ReadState(operation);
            }
            // The attempt is marked running only after the locks are held and the startup state
            // has been read.
            await budget.MarkRunningAsync(start.AttemptId, cancellationToken).ConfigureAwait(false);
            Owner result = new(start, owner, pin, startup);
            // Clearing the locals hands the locks and the pin to the Owner, so the finally block
            // no longer disposes them.
            owner = null;
            pin = null!;
            return result;
        }
        finally
        {
            owner?.Dispose();
            pin?.Dispose();
        }
    }

    /// <summary>Installs a catalog whose product and namespaced service digests are verified against packaged metadata.</summary>
    public async Task<ServiceRegistration> InstallAsync(ServicePackageInstallation installation, CancellationToken cancellationToken = default)
    {
        ServiceInstaller.Validate(installation);
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // When the user-profile folder resolves to an empty string, HOME is used instead. Home can
        // still end up empty if HOME is unset.
        if (home.Length == 0)
            home = Environment.GetEnvironmentVariable("HOME") ?? string.Empty;
        try
        {
            // Only the SystemAddOn family receives the per-user temporary directory; every other
            // family gets an empty string.
            string systemTemporary = installation.Family == ServiceFamily.SystemAddOn
                ? MacNative.UserTemporaryDirectory()
                : string.Empty;
            return await ServiceInstaller.InstallAsync(new MacServiceFileSystem(), installation, home, systemTemporary, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and protocol errors propagate unchanged so they are not rewrapped by
            // the filter below.
            throw;
        }
        catch (ServiceProtocolException)
        {
            throw;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or JsonException)
        {
            // I/O, access and JSON failures are reported as OwnerUnavailable with the original
            // exception as the inner one. Any other exception type propagates as it is.
            throw new ServiceProtocolException(ServiceErrorCode.OwnerUnavailable, "The packaged search service could not be installed.", ex);
        }
    }

    /// <summary>Writes a pre-listener launch diagnostic into the selected package family's owner-private runtime.</summary>
    public Task WriteStartupFailureAsync(ServiceStart start, ServiceStartupFailure failure, CancellationToken cancellationToken = default)
        => ServiceStartupFiles.WriteFailureAsync(new MacServiceFileSystem(), start, failure, cancellationToken);

    /// <summary>Acquires a stopped selected store's owner locks, fails fast if one is live, and exposes metadata plus owned directories.</summary>
    public Task<IServiceStoreInspection?> TryInspectStoppedStoreAsync(ServiceRegistration registration, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Throws if the registration is not installed, before any lock is attempted.
        ServiceInstaller.RequireInstalled(new MacServiceFileSystem(), registration);
        string pluginData = ServiceInstaller.PluginDataOf(registration);
        string storePath = Path.Combine(pluginData, "store");
        // Null means a live owner holds the family lock, so no inspection is offered. If the
        // family lock is free but the store is held, StoreInUseException escapes. On success, both
        // locks stay held until the Inspection is disposed.
        MacServiceOwner? owner = MacServiceOwner.TryAcquire(registration.RuntimePath, storePath);
        return Task.FromResult<IServiceStoreInspection?>(owner is null
            ? null
            : new Inspection(registration.StoreId, storePath, pluginData, owner));
    }

    /// <summary>Waits indefinitely until the previous owner exits and releases its service locks.</summary>
    public Task WaitUntilStoppedAsync(string pluginData, CancellationToken cancellationToken = default)
        => ServiceInstaller.WaitUntilStoppedAsync(new MacServiceFileSystem(), pluginData, cancellationToken);

    /// <summary>
    /// Client-side handle for an installed service. Most methods re-check the installation through
    /// Require before touching the runtime or the package cache.
    /// </summary>
    private sealed class Installation : IServiceInstallation
    {
        private ServiceRegistration registration;

        public Installation(ServiceRegistration registration) => this.registration = registration;

        public async Task<ServicePeer?> TryConnectAsync(CancellationToken cancellationToken = default)
        {
            Require();
            using MacPrivateDirectory runtime = MacPrivateDirectory.OpenOrCreate(registration.RuntimePath);
            try
            {
                // Connection failures that mean no owner is currently listening are turned into
                // null, so the caller can go on to reserve and launch.
                return await MacServiceClient.ConnectAsync(
                    runtime,
                    registration.Family,
                    registration.StoreId,
                    registration.ClientBuildDigest,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (ServiceProtocolException error) when (error.Code == ServiceErrorCode.OwnerUnavailable)
            {
                return null;
            }
            catch (SocketException error) when (IsTransient(error.SocketErrorCode))
            {
                return null;
            }
            catch (IOException error) when (error.InnerException is SocketException socket && IsTransient(socket.SocketErrorCode))
            {
                return null;
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        public async Task<ServiceLaunchReservation?> TryReserveLaunchAsync(CancellationToken cancellationToken = default)
        {
            // The budget decides whether another launch attempt is allowed. A null reservation
            // comes back from TryReserveAsync unchanged.
            Require();
            using ServiceLaunchBudget budget = new(new MacServiceFileSystem(), registration.RuntimePath);
            return await budget.TryReserveAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServicePackagePin> PinPreferredAsync(CancellationToken cancellationToken = default)
        {
            Require();
            using ServicePackageCache cache = ServicePackageCache.Open(new MacServiceFileSystem(), registration.PackageCachePath);
            return await cache.PinPreferredAsync(cancellationToken).ConfigureAwait(false);
        }

        public ServiceLaunchObservation Launch(ServicePackagePin pin, Guid attemptId)
        {
            // Launch is synchronous. It returns once the detached process has started, and the
            // exit is observed later through the task in the returned observation.
            Require();
            IReadOnlyList<string> spec = registration.BuildArguments(pin, attemptId);
            // The output location is prepared before the process starts, so the launch spec can
            // point the child at it.
            string output = ServiceStartupFiles.PrepareOutput(new MacServiceFileSystem(), registration, attemptId, pin.BuildDigest);
            DetachedServiceProcess process = MacDetachedLauncher.Start(
                pin.CreateLaunchSpec(spec, registration.UserHome, registration.ScratchDirectory, output),
                pin);
            return new ServiceLaunchObservation(
                attemptId,
                process.ProcessId,
                pin.BuildDigest,
                ServiceStartupFiles.ObserveExitAsync(new MacServiceFileSystem(), registration, attemptId, process.Completion));
        }

        public async Task RecordExitAsync(Guid attemptId, bool normalExit, CancellationToken cancellationToken = default)
        {
            Require();
            using ServiceLaunchBudget budget = new(new MacServiceFileSystem(), registration.RuntimePath);
            await budget.RecordExitAsync(attemptId, normalExit, cancellationToken).ConfigureAwait(false);
        }

        public async Task ResetCrashBudgetAsync(CancellationToken cancellationToken = default)
        {
            Require();
            using ServiceLaunchBudget budget = new(new MacServiceFileSystem(), registration.RuntimePath);
            await budget.ResetAsync(cancellationToken).ConfigureAwait(false);
        }

        public Task<ServiceStartupFailure?> ReadStartupFailureAsync(Guid attemptId, CancellationToken cancellationToken = default)
            => ServiceStartupFiles.ReadFailureAsync(new MacServiceFileSystem(), registration.RuntimePath, attemptId, cancellationToken);

        public Task ClearStartupStateAsync(Guid id, CancellationToken cancellationToken = default)
            => ServiceStartupFiles.ClearStateAsync(new MacServiceFileSystem(), registration.PackageCachePath, registration.RuntimePath, id, cancellationToken);

        /// <summary>
        /// Nothing is held between calls, so there is nothing to release.
        /// </summary>
        public void Dispose() { }

        private void Require() => ServiceInstaller.RequireInstalled(new MacServiceFileSystem(), registration);
        /// <summary>
        /// These five socket errors count as no listener being reachable. Any other socket error
        /// propagates to the caller of TryConnectAsync.
        /// </summary>
        private static bool IsTransient(SocketError error) => error is SocketError.AddressNotAvailable
            or SocketError.ConnectionAborted or SocketError.ConnectionReset
            or SocketError.NotConnected or SocketError.ConnectionRefused;
    }

    /// <summary>Single-use running service owner and listener.</summary>
    private sealed class Owner : IServiceOwner
    {
        private readonly ServiceStart start;
        private readonly MacServiceOwner owner;
        private readonly ServicePackagePin pin;
        /// <summary>
        /// Stays null until PublishAsync; AcceptAsync throws until then.
        /// </summary>
        private MacServiceListener? listener;
        /// <summary>
        /// Makes DisposeAsync idempotent and gates the store and publish operations.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// A fresh value for each owner instance, passed to the listener when it binds.
        /// </summary>
        public Guid Epoch { get; } = Guid.NewGuid();
        public ServiceStartupState StartupState { get; }

        internal Owner(ServiceStart start, MacServiceOwner owner, ServicePackagePin pin, ServiceStartupState startup)
        {
            this.start = start;
            StartupState = startup;
            this.owner = owner;
            this.pin = pin;
            StagingPath = Path.Combine(start.StorePath, "staging");
            // Ensures the staging directory exists under the store before StagingPath is handed
            // out. The handle is closed immediately.
            using (MacPrivateDirectory.OpenOrCreate(StagingPath)) { }
        }
        public Task ClearStartupStateAsync(Guid id, CancellationToken cancellationToken = default)
            => ServiceStartupFiles.ClearStateAsync(new MacServiceFileSystem(), start.PackageCachePath, start.RuntimePath, id, cancellationToken);

        public string StorePath => start.StorePath;

        public string StagingPath { get; }

        public Task<ReadOnlyMemory<byte>?> ReadStoreStateAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return ServiceStoreStateFiles.ReadAsync(new MacServiceFileSystem(), StorePath, cancellationToken);
        }

        public Task PublishStoreStateAsync(ReadOnlyMemory<byte> state, CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return ServiceStoreStateFiles.PublishAsync(new MacServiceFileSystem(), StorePath, state, cancellationToken);
        }

        public Task PublishAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(disposed, this);
            // Binding is what makes this owner reachable by clients.
            listener = MacServiceListener.Bind(owner, start.Family, start.StoreId, start.BuildDigest, start.LayoutId, Epoch);
            return Task.CompletedTask;
        }

        public Task<ServicePeer> AcceptAsync(CancellationToken cancellationToken = default)
            => (listener ?? throw new InvalidOperationException("The service has not published readiness."))
                .AcceptAuthenticatedAsync(cancellationToken);

        public async Task CompleteAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The listener is closed first so that no new peers are accepted while the exit is
            // recorded.
            listener?.Dispose();
            using ServiceLaunchBudget budget = new(new MacServiceFileSystem(), start.RuntimePath);
            await budget.RecordExitAsync(start.AttemptId, true, cancellationToken).ConfigureAwait(false);
            // DisposeAsync then releases the locks and the pin.
            await DisposeAsync().ConfigureAwait(false);
        }

        public ValueTask DisposeAsync()
        {
            if (disposed)
                return ValueTask.CompletedTask;
            disposed = true;
            // The nested finally blocks release the listener, then the locks, then the pin, so
            // each is released even if an earlier disposal throws.
            try { listener?.Dispose(); }
            finally
            {
                try { owner.Dispose(); }
                finally { pin.Dispose(); }
            }
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>Stopped-store metadata access while both service locks remain held.</summary>
    private sealed class Inspection : IServiceStoreInspection
    {
        private readonly Guid id;
        private readonly string path;
        private readonly string ownerPath;
        private readonly MacServiceOwner lease;

        public Inspection(Guid id, string path, string ownerPath, MacServiceOwner lease) =>
            (this.id, this.path, this.ownerPath, this.lease) = (id, path, ownerPath, lease);
        public Guid StoreId => id;
        public string StorePath => path;
        public Task<ReadOnlyMemory<byte>?> ReadStoreStateAsync(CancellationToken cancellationToken = default)
        {
            // A released or lost lock is treated as disposal, so reads stop once the store could
            // have a new owner.
            ObjectDisposedException.ThrowIf(!lease.IsHeld, this);
            return ServiceStoreStateFiles.ReadAsync(new MacServiceFileSystem(), path, cancellationToken);
        }

        public Task RemoveOwnerFolderAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(!lease.IsHeld, this);
            // The owner folder is the plugin data directory, the parent of the store path.
            return ServiceStoreStateFiles.RemoveOwnerFolderAsync(
                new MacServiceFileSystem(),
                ownerPath,
                cancellationToken);
        }
        public ValueTask DisposeAsync()
        {
            // Releases both owner locks and closes the directory handles.
            lease.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
