/*
 * Implements the local service contract on Linux: installing a package, and opening an
 * installation through which clients connect, reserve launch budget, pin a package and launch it.
 * It also owns a session inside the started service and inspects a stopped store. Most operations
 * create a fresh LinuxServiceFileSystem and delegate file work to ServiceInstaller,
 * ServicePackageCache, ServiceLaunchBudget and ServiceStartupFiles. Locks taken through
 * LinuxServiceOwner on the runtime path and a store path decide which process owns a session or
 * store. The nested Owner and Inspection types keep that lock until they are disposed.
 */
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Text.Json;

using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;

using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.Linux;

/// <summary>
/// Creates package installations, session owners, and client connections on the current operating system.
/// </summary>
public sealed class ServicePlatform : IServicePlatform
{
    /// <summary>
    /// Initializes a Linux service platform connector.
    /// </summary>
    public ServicePlatform() { }

    /// <summary>
    /// Opens a typed installed service for management and recovery operations.
    /// </summary>
    /// <param name="registration">Registration read from installed service metadata.</param>
    /// <returns>A typed installation connector.</returns>
    public IServiceInstallation OpenInstallation(ServiceRegistration registration) => new Installation(registration);

    /// <summary>
    /// Tries to own a service session before the package owner publishes readiness.
    /// </summary>
    /// <param name="start">Validated start claim passed by the runtime host.</param>
    /// <param name="cancellationToken">Cancellation token for local validation and ownership work.</param>
    /// <returns>An owned service handle, or <see langword="null"/> when another instance owns the session.</returns>
    public async Task<IServiceOwner?> TryOwnAsync(ServiceStart start, CancellationToken cancellationToken = default)
    {
        // The finally block always disposes the cache. It disposes the pin and owner lock only
        // when they have not been handed to the returned Owner.
        var cache = ServicePackageCache.Open(new LinuxServiceFileSystem(), start.PackageCachePath);
        ServicePackagePin? pin = null;
        LinuxServiceOwner? owner = null;
        try
        {
            // The launch pin is adopted before the ownership lock is tried, so the build named by
            // BuildDigest stays pinned while this process learns whether it owns the session.
            pin = await cache.AdoptLaunchPinAsync(start.BuildDigest, cancellationToken).ConfigureAwait(false);
            owner = LinuxServiceOwner.TryAcquire(start.RuntimePath, start.StorePath);
            // The budget is opened after the lock attempt because both outcomes need it: a losing
            // instance records its exit, and a winning one marks the attempt as running.
            using var budget = new ServiceLaunchBudget(new LinuxServiceFileSystem(), start.RuntimePath);
            if (owner is null)
            {
                // Losing the lock is recorded as a normal exit for this attempt. Null then tells
                // the host that another instance owns the session.
                await budget.RecordExitAsync(start.AttemptId, true, cancellationToken).ConfigureAwait(false);
                return null;
            }
            ServiceStartupState startup;
            using (await cache.AcquireCatalogAsync(cancellationToken).ConfigureAwait(false))
            {
                // This check runs while the catalog is held. If the preferred build is no longer
                // this start's digest, the start is stale. Returning null here leaves owner and
                // pin non-null, so the finally block releases both.
                if (cache.Preferred() != start.BuildDigest)
                {
                    return null;
                }
                // Startup state is read from the private directory that contains the runtime path.
                // This happens still inside the catalog lock and only after the preferred-build
                // check has passed.
                using var directory = new LinuxServiceFileSystem().OpenPrivateDirectory(Path.GetDirectoryName(start.RuntimePath)!);
                startup = ServiceStartupFiles.ReadState(directory);
            }
            // The attempt is marked running only after the lock, the preferred-build check and the
            // startup state have all succeeded.
            await budget.MarkRunningAsync(start.AttemptId, cancellationToken).ConfigureAwait(false);
            var session = new Owner(start, owner, pin, startup);
            // Clearing the locals transfers the lock and the pin to the session, so the finally
            // block no longer disposes them.
            owner = null;
            pin = null;
            return session;
        }
        finally
        {
            owner?.Dispose();
            pin?.Dispose();
            cache.Dispose();
        }
    }

    /// <summary>
    /// Registers the package and starts the service without waiting for readiness.
    /// </summary>
    /// <param name="installation">Digest-pinned service package.</param>
    /// <param name="cancellationToken">Cancellation token for registration and empty startup.</param>
    /// <returns>Completed service registration.</returns>
    public async Task<ServiceRegistration> InstallAsync(
        ServicePackageInstallation installation,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the try block, so its exceptions reach the caller unwrapped.
        ServiceInstaller.Validate(installation);
        var userHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Cancellation and protocol errors pass through unchanged. Only IOException,
        // UnauthorizedAccessException and JsonException are wrapped in an Internal protocol error,
        // and any other exception propagates as thrown.
        try
        {
            return await ServiceInstaller.InstallAsync(
                new LinuxServiceFileSystem(), installation, userHome, string.Empty, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ServiceProtocolException)
        {
            throw;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new ServiceProtocolException(
                ServiceErrorCode.Internal, "The packaged search service could not be installed.", error);
        }
    }

    /// <summary>
    /// Publishes a validated startup failure for typed client diagnostics.
    /// </summary>
    /// <param name="start">Current validated service start.</param>
    /// <param name="failure">Service-owned startup failure.</param>
    /// <param name="cancellationToken">Cancellation token for bounded local validation and publication.</param>
    /// <returns>A task that completes after the failure is published.</returns>
    public Task WriteStartupFailureAsync(
        ServiceStart start,
        ServiceStartupFailure failure,
        CancellationToken cancellationToken = default)
        => ServiceStartupFiles.WriteFailureAsync(new LinuxServiceFileSystem(), start, failure, cancellationToken);

    /// <summary>
    /// Opens the owned stopped store when it can be uniquely claimed.
    /// </summary>
    /// <param name="registration">Registration with the store folder to inspect.</param>
    /// <param name="cancellationToken">Cancellation token for bounded local validation.</param>
    /// <returns>A uniquely claimed store view, or <see langword="null"/> when an instance owns it.</returns>
    public Task<IServiceStoreInspection?> TryInspectStoppedStoreAsync(
        ServiceRegistration registration,
        CancellationToken cancellationToken = default)
    {
        // All the work below is synchronous, so cancellation is checked once here and the result
        // is returned as an already completed task.
        cancellationToken.ThrowIfCancellationRequested();
        var system = new LinuxServiceFileSystem();
        ServiceInstaller.RequireInstalled(system, registration);
        var ownerPath = ServiceInstaller.PluginDataOf(registration);
        var path = Path.Combine(ownerPath, "store");
        // A null lease means the lock on this store is held elsewhere, which the method reports as
        // null. A held lease passes to Inspection, which releases it on dispose.
        var lease = LinuxServiceOwner.TryAcquire(registration.RuntimePath, path);
        return Task.FromResult<IServiceStoreInspection?>(
            lease is null ? null : new Inspection(registration.StoreId, path, ownerPath, lease));
    }

    /// <summary>
    /// Waits until no instance owns the Linux plugin-data folder.
    /// </summary>
    /// <param name="pluginData">Linux plugin-data folder.</param>
    /// <param name="cancellationToken">Cancellation token for bounded local waiting.</param>
    /// <returns>A completed task when the owner lock is uncontended.</returns>
    public Task WaitUntilStoppedAsync(string pluginData, CancellationToken cancellationToken = default)
        => ServiceInstaller.WaitUntilStoppedAsync(new LinuxServiceFileSystem(), pluginData, cancellationToken);

    /// <summary>
    /// Connector that holds only the registration. The members that connect, reserve, pin, launch
    /// or change the budget call Require first. Each member opens and disposes its own cache,
    /// budget or directory, which leaves Dispose with nothing to release.
    /// </summary>
    private sealed class Installation(ServiceRegistration registration) : IServiceInstallation
    {
        public async Task<ServicePeer?> TryConnectAsync(CancellationToken cancellationToken = default)
        {
            Require();
            // The runtime directory is opened, or created if missing, and stays open until the
            // connection attempt finishes.
            using var runtime = LinuxPrivateDirectory.OpenOrCreate(registration.RuntimePath);
            try
            {
                return await LinuxServiceClient.ConnectAsync(
                    runtime,
                    registration.Family,
                    registration.StoreId,
                    registration.ClientBuildDigest,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (ServiceProtocolException error) when (error.Code == ServiceErrorCode.ServiceUnavailable)
            {
                return null;
            }
            catch (SocketException error) when (IsTransient(error.SocketErrorCode))
            {
                return null;
            }
            catch (IOException error) when (
                error.InnerException is SocketException transport && IsTransient(transport.SocketErrorCode))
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
            Require();
            // A budget is opened for this one reservation and disposed when it completes. A null
            // result from TryReserveAsync is returned unchanged.
            using var budget = new ServiceLaunchBudget(new LinuxServiceFileSystem(), registration.RuntimePath);
            return await budget.TryReserveAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServicePackagePin?> PinPreferredAsync(CancellationToken cancellationToken = default)
        {
            Require();
            using var cache = ServicePackageCache.Open(new LinuxServiceFileSystem(), registration.PackageCachePath);
            return await cache.PinPreferredAsync(cancellationToken).ConfigureAwait(false);
        }

        public ServiceLaunchObservation Launch(ServicePackagePin pin, Guid attemptId)
        {
            Require();
            // Startup output for this attempt is prepared before the launch spec is built and the
            // process is started. The spec combines that output with arguments built from the pin
            // and attempt id, the user home and the scratch directory.
            var specification = pin.CreateLaunchSpec(
                registration.BuildArguments(pin, attemptId),
                registration.UserHome,
                registration.ScratchDirectory,
                ServiceStartupFiles.PrepareOutput(
                    new LinuxServiceFileSystem(), registration, attemptId, pin.BuildDigest));
            var process = LinuxDetachedLauncher.Start(specification, pin);
            // The observation carries the child's process id and a task from ObserveExitAsync that
            // is driven by process.Completion.
            return new ServiceLaunchObservation(
                attemptId, process.ProcessId, pin.BuildDigest,
                ServiceStartupFiles.ObserveExitAsync(
                    new LinuxServiceFileSystem(), registration, attemptId, process.Completion));
        }

        public async Task RecordExitAsync(Guid attemptId, bool normalExit, CancellationToken cancellationToken = default)
        {
            Require();
            using var budget = new ServiceLaunchBudget(new LinuxServiceFileSystem(), registration.RuntimePath);
            await budget.RecordExitAsync(attemptId, normalExit, cancellationToken).ConfigureAwait(false);
        }

        public async Task ResetCrashBudgetAsync(CancellationToken cancellationToken = default)
        {
            Require();
            using var budget = new ServiceLaunchBudget(new LinuxServiceFileSystem(), registration.RuntimePath);
            await budget.ResetAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The two startup-state members skip Require and work directly on files under the
        /// registration's paths.
        /// </summary>
        public Task<ServiceStartupFailure?> ReadStartupFailureAsync(
            Guid attemptId,
            CancellationToken cancellationToken = default)
            => ServiceStartupFiles.ReadFailureAsync(
                new LinuxServiceFileSystem(), registration.RuntimePath, attemptId, cancellationToken);

        public Task ClearStartupStateAsync(
            Guid id,
            CancellationToken cancellationToken = default)
            => ServiceStartupFiles.ClearStateAsync(
                new LinuxServiceFileSystem(), registration.PackageCachePath,
                registration.RuntimePath, id, cancellationToken);

        /// <summary>
        /// Nothing to release, since every resource is opened and disposed inside a single call.
        /// </summary>
        public void Dispose() { }
        private void Require() => ServiceInstaller.RequireInstalled(new LinuxServiceFileSystem(), registration);

        /// <summary>
        /// TryConnectAsync treats only these socket errors as "no usable service right now"; any
        /// other socket error propagates.
        /// </summary>
        private static bool IsTransient(SocketError error) => error is
            SocketError.AddressNotAvailable or
            SocketError.ConnectionAborted or
            SocketError.ConnectionReset or
            SocketError.NotConnected or
            SocketError.ConnectionRefused;
    }

    /// <summary>
    /// Session held by the running service. It keeps the ownership lock and the package pin until
    /// it is disposed, and it has a listener only after PublishAsync.
    /// </summary>
    private sealed class Owner : IServiceOwner
    {
        private readonly ServiceStart start;
        private readonly LinuxServiceOwner owner;
        private readonly ServicePackagePin pin;
        /// <summary>
        /// A new epoch is created for each Owner instance and passed to the listener when it binds.
        /// </summary>
        public Guid Epoch { get; } = Guid.NewGuid();
        public ServiceStartupState StartupState { get; }

        public Task ClearStartupStateAsync(
            Guid id,
            CancellationToken cancellationToken = default)
            => ServiceStartupFiles.ClearStateAsync(
                new LinuxServiceFileSystem(), start.PackageCachePath,
                start.RuntimePath, id, cancellationToken);

        private LinuxServiceListener? listener;
        private bool disposed;
        public string StorePath => start.StorePath;
        public string StagingPath { get; }
        /// <summary>
        /// Both store-state members throw once the session is disposed, because by then the lock
        /// that claimed the store has been released.
        /// </summary>
        public Task<ReadOnlyMemory<byte>?> ReadStoreStateAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return ServiceStoreStateFiles.ReadAsync(new LinuxServiceFileSystem(), StorePath, cancellationToken);
        }
        public Task PublishStoreStateAsync(ReadOnlyMemory<byte> state, CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return ServiceStoreStateFiles.PublishAsync(new LinuxServiceFileSystem(), StorePath, state, cancellationToken);
        }

        internal Owner(ServiceStart start, LinuxServiceOwner owner, ServicePackagePin pin, ServiceStartupState startup)
        {
            this.start = start;
            StartupState = startup;
            this.owner = owner;
            this.pin = pin;
            // The staging folder is created under the store path. Its handle is disposed when the
            // constructor ends, so only the folder remains.
            StagingPath = Path.Combine(start.StorePath, "staging");
            using var privateStore = LinuxPrivateDirectory.OpenOrCreate(StagingPath);
        }

        public Task PublishAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(disposed, this);
            // Binding the listener under the held lock is what publishes readiness; the listener
            // receives the family, store, build, layout and epoch.
            listener = LinuxServiceListener.Bind(owner, start.Family, start.StoreId, start.BuildDigest, start.LayoutId, Epoch);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Before PublishAsync there is no listener, so accepting throws InvalidOperationException.
        /// </summary>
        public Task<ServicePeer> AcceptAsync(CancellationToken cancellationToken = default)
            => (listener ?? throw new InvalidOperationException("The service has not published readiness."))
                .AcceptAuthenticatedAsync(cancellationToken);

        public async Task CompleteAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The listener is closed first, then the attempt is recorded as a normal exit, and
            // finally DisposeAsync releases the lock and the pin.
            listener?.Dispose();
            using var budget = new ServiceLaunchBudget(new LinuxServiceFileSystem(), start.RuntimePath);
            await budget.RecordExitAsync(start.AttemptId, true, cancellationToken).ConfigureAwait(false);
            await DisposeAsync().ConfigureAwait(false);
        }

        public ValueTask DisposeAsync()
        {
            // The disposed flag makes any repeated disposal a no-op.
            if (disposed)
            {
                return ValueTask.CompletedTask;
            }
            disposed = true;
            // The nested finally blocks release the lock and then the pin, even if disposing the
            // listener or the lock throws.
            try
            {
                listener?.Dispose();
            }
            finally
            {
                try { owner.Dispose(); }
                finally { pin.Dispose(); }
            }
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// View of a stopped store claimed through a lease. Its operations check lease.IsHeld and throw
    /// ObjectDisposedException when it is false. DisposeAsync releases the lease.
    /// </summary>
    private sealed class Inspection(
        Guid id,
        string path,
        string ownerPath,
        LinuxServiceOwner lease) : IServiceStoreInspection
    {
        public Guid StoreId => id;
        public string StorePath => path;
        public Task<ReadOnlyMemory<byte>?> ReadStoreStateAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(!lease.IsHeld, this);
            return ServiceStoreStateFiles.ReadAsync(new LinuxServiceFileSystem(), path, cancellationToken);
        }
        public Task RemoveOwnerFolderAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(!lease.IsHeld, this);
            return ServiceStoreStateFiles.RemoveOwnerFolderAsync(
                new LinuxServiceFileSystem(), ownerPath, cancellationToken);
        }
        public ValueTask DisposeAsync()
        {
            lease.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
