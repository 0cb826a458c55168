/*
 * Implements the local-service platform on Windows: installing a packaged service, connecting to
 * it, launching it as a detached process, taking single ownership of its store, and inspecting a
 * stopped store. A launch reserves budget, pins a package build, and starts the executable with an
 * explicit handle list and a minimal environment. The started process then calls TryOwnAsync,
 * which adopts the package pin, takes the owner lock and confirms that its build digest is still
 * the cache's preferred one. Only then does it hand the lock and pin to an Owner, which publishes
 * a listener and releases both on dispose. Ownership and pins rest on WindowsFileLease: an open
 * file handle, plus a one-byte exclusive lock when the lease is not shared.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Security.Principal;
using Taldenix.LocalServices.Contracts;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.Windows;

/// <summary>
/// Holds no state; each member builds fresh WindowsServiceFileSystem instances, so calls do not
/// depend on one another.
/// </summary>
public sealed class ServicePlatform : IServicePlatform
{
    public ServicePlatform() { }

    /// <summary>
    /// Does no checking here; the connect, reserve, pin, launch and budget members of Installation
    /// each call Require before doing any work.
    /// </summary>
    public IServiceInstallation OpenInstallation(ServiceRegistration registration)
        => new Installation(registration);

    /// <summary>
    /// Returns null when the owner lock cannot be taken or when the cache no longer prefers this
    /// build; on success the owner lock and package pin move into the returned Owner.
    /// </summary>
    public async Task<IServiceOwner?> TryOwnAsync(ServiceStart start, CancellationToken cancellationToken = default)
    {
        // The cache is disposed when the method ends, but the pin taken from it lives on inside
        // Owner.
        using var cache = ServicePackageCache.Open(new WindowsServiceFileSystem(), start.PackageCachePath);
        // The pin is adopted before ownership is attempted, and every early return or exception
        // reaches the finally block, which releases it unless Owner has taken it.
        ServicePackagePin? pin = await cache.AdoptLaunchPinAsync(start.BuildDigest, cancellationToken).ConfigureAwait(false);
        // Starts as null so that the finally block disposes only a lock that was actually acquired
        // and not yet handed over.
        WindowsServiceOwner? owner = null;
        try
        {
            owner = WindowsServiceOwner.TryAcquire(start.RuntimePath, start.StorePath);
            using var budget = new ServiceLaunchBudget(new WindowsServiceFileSystem(), start.RuntimePath);
            if (owner is null)
            {
                // Losing the ownership race is recorded as a normal exit (true) for this attempt,
                // not as a crash.
                await budget.RecordExitAsync(start.AttemptId, true, cancellationToken).ConfigureAwait(false);
                return null;
            }
            ServiceStartupState startup;
            // The preferred-digest check and the startup-state read both happen while the catalog
            // returned by AcquireCatalogAsync is held.
            using (var catalog = await cache.AcquireCatalogAsync(cancellationToken).ConfigureAwait(false))
            {
                // A newer preferred build means this process must not serve; the finally block
                // releases the owner and pin, and the attempt is never marked running.
                if (cache.Preferred() != start.BuildDigest)
                    return null;
                // The startup files are read from the parent directory of RuntimePath, not from
                // RuntimePath itself.
                using var runtime = new WindowsServiceFileSystem().OpenPrivateDirectory(Path.GetDirectoryName(start.RuntimePath)!);
                startup = ServiceStartupFiles.ReadState(runtime);
            }
            // The attempt is marked running only after both the ownership check and the digest
            // check have passed.
            await budget.MarkRunningAsync(start.AttemptId, cancellationToken).ConfigureAwait(false);
            var owned = new Owner(start, owner, pin, startup);
            // Clearing the locals moves ownership to Owner, so the finally block's Dispose calls
            // do nothing. If the Owner constructor throws, for example while creating staging, the
            // locals are still set and both are released.
            owner = null; pin = null; return owned;
        }
        finally { owner?.Dispose(); pin?.Dispose(); }
    }

    public async Task<ServiceRegistration> InstallAsync(ServicePackageInstallation installation, CancellationToken cancellationToken = default)
    {
        ServiceInstaller.Validate(installation);
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Cancellation and protocol errors pass through unchanged. IO, access and JSON failures
        // become an Unavailable protocol error with the original as inner exception, and any other
        // exception propagates as-is.
        try
        {
            // Only the Translation family receives the user's temporary directory; every other
            // family passes string.Empty.
            string tempRoot = installation.Family == ServiceFamily.Translation ? WindowsNative.UserTemporaryDirectory() : string.Empty;
            return await ServiceInstaller.InstallAsync(new WindowsServiceFileSystem(), installation, home, tempRoot, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (ServiceProtocolException) { throw; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { throw new ServiceProtocolException(ServiceErrorCode.Unavailable, "The packaged search service could not be installed.", exception); }
    }

    public Task WriteStartupFailureAsync(ServiceStart start, ServiceStartupFailure failure, CancellationToken cancellationToken = default)
        => ServiceStartupFiles.WriteFailureAsync(new WindowsServiceFileSystem(), start, failure, cancellationToken);

    /// <summary>
    /// Runs synchronously and wraps the result in a completed task. A null result means no owner
    /// lock was obtained for the store; otherwise the returned Inspection holds that lock until it
    /// is disposed.
    /// </summary>
    public Task<IServiceStoreInspection?> TryInspectStoppedStoreAsync(ServiceRegistration registration, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ServiceInstaller.RequireInstalled(new WindowsServiceFileSystem(), registration);
        // The store lives in a "store" folder under the plugin data directory, and the same plugin
        // data directory is given to Inspection as the owner folder.
        string store = Path.Combine(ServiceInstaller.PluginDataOf(registration), "store");
        WindowsServiceOwner? owner = WindowsServiceOwner.TryAcquire(registration.RuntimePath, store, true);
        return Task.FromResult<IServiceStoreInspection?>(owner is null ? null : new Inspection(registration.StoreId, store, ServiceInstaller.PluginDataOf(registration), owner));
    }

    public Task WaitUntilStoppedAsync(string pluginData, CancellationToken cancellationToken = default)
        => ServiceInstaller.WaitUntilStoppedAsync(new WindowsServiceFileSystem(), pluginData, cancellationToken);

    /// <summary>
    /// Keeps only the registration and opens every directory, budget or cache per call, so Dispose
    /// has nothing to release.
    /// </summary>
    private sealed class Installation(ServiceRegistration registration) : IServiceInstallation
    {
        /// <summary>
        /// Returns null for failures that mean the service is not reachable right now: Unavailable
        /// protocol errors, timeouts, transient IO errors and a stream closed early. Any other
        /// exception reaches the caller.
        /// </summary>
        public async Task<ServicePeer?> TryConnectAsync(CancellationToken cancellationToken = default)
        {
            Require();
            using WindowsPrivateDirectory runtime = WindowsPrivateDirectory.OpenOrCreate(registration.RuntimePath);
            // The runtime directory is opened, or created, just for this connection attempt and
            // closed once ConnectAsync returns.
            try { return await WindowsServiceClient.ConnectAsync(runtime, registration.Family, registration.StoreId, registration.ClientBuildDigest, cancellationToken).ConfigureAwait(false); }
            catch (ServiceProtocolException error) when (error.Code == ServiceErrorCode.Unavailable) { return null; }
            catch (TimeoutException) { return null; }
            catch (IOException error) when (IsTransient(error)) { return null; }
            catch (EndOfStreamException) { return null; }
        }

        public async Task<ServiceLaunchReservation> TryReserveLaunchAsync(CancellationToken cancellationToken = default)
        {
            Require();
            using var budget = new ServiceLaunchBudget(new WindowsServiceFileSystem(), registration.RuntimePath);
            // The budget file is opened for this call only and closed after the reservation is
            // returned.
            return await budget.TryReserveAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServicePackagePin> PinPreferredAsync(CancellationToken cancellationToken = default)
        {
            Require();
            using var cache = ServicePackageCache.Open(new WindowsServiceFileSystem(), registration.PackageCachePath);
            // The pin outlives the cache that produced it; the caller owns it and must dispose it.
            return await cache.PinPreferredAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts the process synchronously and returns at once; the exit is observed in the
        /// background through the task inside the observation.
        /// </summary>
        public ServiceLaunchObservation Launch(ServicePackagePin pin, Guid attemptId)
        {
            Require();
            // PrepareOutput is evaluated before Start is called, which matters because Start opens
            // the startup output path with OpenExisting and fails if the file is not there yet.
            DetachedServiceProcess process = WindowsDetachedLauncher.Start(pin.CreateLaunchSpec(registration.BuildArguments(pin, attemptId), registration.UserHome, registration.ScratchDirectory, ServiceStartupFiles.PrepareOutput(new WindowsServiceFileSystem(), registration, attemptId, pin.BuildDigest)), pin);
            return new ServiceLaunchObservation(attemptId, process.ProcessId, pin.BuildDigest, ServiceStartupFiles.ObserveExitAsync(new WindowsServiceFileSystem(), registration, attemptId, process.Completion));
        }

        public async Task RecordExitAsync(
            Guid attemptId,
            bool normalExit,
            CancellationToken cancellationToken = default)
        {
            Require();
            using var budget = new ServiceLaunchBudget(new WindowsServiceFileSystem(), registration.RuntimePath);
            await budget.RecordExitAsync(attemptId, normalExit, cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task ResetCrashBudgetAsync(CancellationToken cancellationToken = default)
        {
            Require();
            using var budget = new ServiceLaunchBudget(new WindowsServiceFileSystem(), registration.RuntimePath);
            await budget.ResetAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the launch and budget members, this member and ClearStartupStateAsync do not call
        /// Require first.
        /// </summary>
        public Task<ServiceStartupFailure?> ReadStartupFailureAsync(Guid attemptId, CancellationToken cancellationToken = default)
            => ServiceStartupFiles.ReadFailureAsync(new WindowsServiceFileSystem(), registration.RuntimePath, attemptId, cancellationToken);

        public Task ClearStartupStateAsync(Guid id, CancellationToken cancellationToken = default)
            => ServiceStartupFiles.ClearStateAsync(new WindowsServiceFileSystem(), registration.PackageCachePath, registration.RuntimePath, id, cancellationToken);

        public void Dispose() { }
        private void Require() => ServiceInstaller.RequireInstalled(new WindowsServiceFileSystem(), registration);
        /// <summary>
        /// Takes the native code from an inner Win32Exception, or else the low 16 bits of HResult.
        /// For example, an HResult of 0x800700E8 masks to 0xE8, which is 232, and so counts as
        /// transient.
        /// </summary>
        private static bool IsTransient(IOException error)
        {
            int code = error.InnerException is Win32Exception native ? native.NativeErrorCode : error.HResult & 0xffff;
            // Only codes 2, 109 and 231 through 233 count as transient; any other IO error
            // propagates out of TryConnectAsync.
            return code is 2 or 109 or >= 231 and <= 233;
        }
    }

    /// <summary>
    /// Owns the store's owner lock, the package pin and, once published, the listener, and releases
    /// all three exactly once.
    /// </summary>
    private sealed class Owner(ServiceStart start, WindowsServiceOwner owner, ServicePackagePin pin, ServiceStartupState startup) : IServiceOwner
    {
        /// <summary>
        /// A new GUID for each Owner instance, passed to the listener when it is bound.
        /// </summary>
        public Guid Epoch { get; } = Guid.NewGuid();
        public ServiceStartupState StartupState { get; } = startup;
        public Task ClearStartupStateAsync(Guid id, CancellationToken cancellationToken = default)
            => ServiceStartupFiles.ClearStateAsync(new WindowsServiceFileSystem(), start.PackageCachePath, start.RuntimePath, id, cancellationToken);
        public string StorePath => start.StorePath;
        /// <summary>
        /// Evaluated while the object is constructed, so creating an Owner also creates a staging
        /// directory under the store.
        /// </summary>
        public string StagingPath { get; } = PrepareStaging(start.StorePath);
        /// <summary>
        /// Remains null until PublishAsync binds it; AcceptAsync relies on this to reject calls
        /// made before readiness is published.
        /// </summary>
        private WindowsServiceListener? listener;
        private bool disposed;
        private static string PrepareStaging(string storePath)
        {
            string staging = Path.Combine(storePath, "staging");
            // The handle is opened only to make sure the private directory exists and is closed
            // immediately.
            using (WindowsPrivateDirectory.OpenOrCreate(staging)) { }
            return staging;
        }
        public Task<ReadOnlyMemory<byte>?> ReadStoreStateAsync(CancellationToken cancellationToken = default)
        { ObjectDisposedException.ThrowIf(disposed, this); return ServiceStoreStateFiles.ReadAsync(new WindowsServiceFileSystem(), StorePath, cancellationToken); }
        public Task PublishStoreStateAsync(ReadOnlyMemory<byte> state, CancellationToken cancellationToken = default)
        { ObjectDisposedException.ThrowIf(disposed, this); return ServiceStoreStateFiles.PublishAsync(new WindowsServiceFileSystem(), StorePath, state, cancellationToken); }
        /// <summary>
        /// Binding happens synchronously, and the owner lock, identity and Epoch are all given to
        /// the listener.
        /// </summary>
        public Task PublishAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(disposed, this);
            listener = WindowsServiceListener.Bind(owner, start.Family, start.StoreId, start.BuildDigest, start.LayoutId, Epoch);
            return Task.CompletedTask;
        }
        public Task<ServicePeer> AcceptAsync(CancellationToken cancellationToken = default)
            => (listener ?? throw new InvalidOperationException("The service has not published readiness.")).AcceptAuthenticatedAsync(cancellationToken);
        /// <summary>
        /// Closes the listener first so no new peers are accepted, then records a normal exit for
        /// this attempt, and finally releases the lock and pin.
        /// </summary>
        public async Task CompleteAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            listener?.Dispose();
            using var budget = new ServiceLaunchBudget(new WindowsServiceFileSystem(), start.RuntimePath);
            await budget.RecordExitAsync(start.AttemptId, true, cancellationToken).ConfigureAwait(false);
            await DisposeAsync().ConfigureAwait(false);
        }
        public ValueTask DisposeAsync()
        {
            // The disposed flag makes repeated calls do nothing. The nested finally blocks make
            // sure the owner lock and then the pin are released even if disposing the listener
            // throws.
            if (disposed) return ValueTask.CompletedTask; disposed = true;
            try { listener?.Dispose(); }
            finally { try { owner.Dispose(); } finally { pin.Dispose(); } }
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Each member works only while the lease still reports held, so after DisposeAsync the members
    /// throw ObjectDisposedException.
    /// </summary>
    private sealed class Inspection(Guid id, string path, string ownerPath, WindowsServiceOwner lease) : IServiceStoreInspection
    {
        public Guid StoreId => id;
        public string StorePath => path;
        public Task<ReadOnlyMemory<byte>?> ReadStoreStateAsync(CancellationToken cancellationToken = default)
        { ObjectDisposedException.ThrowIf(!lease.IsHeld, this); return ServiceStoreStateFiles.ReadAsync(new WindowsServiceFileSystem(), path, cancellationToken); }
        /// <summary>
        /// Removes the plugin data folder, not the store path, and only while the lease is still
        /// held.
        /// </summary>
        public Task RemoveOwnerFolderAsync(CancellationToken cancellationToken = default)
        { ObjectDisposedException.ThrowIf(!lease.IsHeld, this); return ServiceStoreStateFiles.RemoveOwnerFolderAsync(new WindowsServiceFileSystem(), ownerPath, cancellationToken); }
        public ValueTask DisposeAsync() { lease.Dispose(); return ValueTask.CompletedTask; }
    }
}

/// <summary>
/// Starts a service executable as a detached process that receives only an explicit set of handles
/// and a fixed environment, and observes its exit by polling.
/// </summary>
internal static class WindowsDetachedLauncher
{
    /// <summary>
    /// Order matters: the spec is checked against the pin, the executable is verified, and the
    /// handles are prepared before any unmanaged buffers are allocated; the finally block frees
    /// those buffers on every path.
    /// </summary>
    internal static unsafe DetachedServiceProcess Start(ServiceLaunchSpec spec, ServicePackagePin pin)
    {
        // The path must match exactly, while the SHA-256 text is compared ignoring case, so the
        // two spellings of the same hex digest are treated as equal.
        if (!pin.IsHeld || spec.ExecutablePath != pin.ExecutablePath || !spec.ExecutableSha256.Equals(pin.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The registered launch must match its held package pin.");
        WindowsPrivateDirectory.ValidatePath(spec.UserHome);
        // The scratch directory's path becomes TEMP and TMP for the child, and its handle stays
        // open until Start returns.
        using var scratch = WindowsPrivateDirectory.OpenOrCreate(spec.ScratchDirectory);
        using var executable = WindowsPrivateDirectory.OpenPath(spec.ExecutablePath, false, false, false);
        // The opened executable handle is inspected for security before any byte is hashed.
        WindowsFileSecurity.Inspect(executable, false, true, true);
        // The file is hashed through the same handle that was security-checked, so the bytes
        // checked are those of the file that was opened, not whatever the path points to later.
        // The stream, and with it the handle, stays open until the process has been created.
        using var opened = new FileStream(executable, FileAccess.Read);
        // Convert.ToHexString produces uppercase hex, which is why the comparison ignores case.
        if (!Convert.ToHexString(SHA256.HashData(opened)).Equals(spec.ExecutableSha256,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "The installed service executable does not match its registered digest.");

        using SafeFileHandle packageHandle = ((WindowsFileLease)pin.Lease).DuplicateForChild();
        using SafeFileHandle nullInput = OpenNull();
        // Standard input becomes an inheritable handle to NUL, so the child reads nothing from
        // this process.
        if (!WindowsNative.SetHandleInformation(nullInput, WindowsNative.HandleFlagInherit, WindowsNative.HandleFlagInherit))
            throw WindowsNative.Error("prepare isolated standard streams");
        using SafeFileHandle startupOutput = WindowsPrivateDirectory.OpenPath(spec.StartupOutputPath, false, false, false);
        // The output file is checked through a plain open before a second handle with append
        // access is opened on it.
        WindowsFileSecurity.Inspect(startupOutput, allowWrite: false);
        using SafeFileHandle errorOutput = WindowsPrivateDirectory.OpenNative(
            spec.StartupOutputPath,
            0x0002_0004u, // READ_CONTROL | FILE_APPEND_DATA
            WindowsNative.FileShareRead | WindowsNative.FileShareWrite,
            WindowsNative.OpenExisting,
            false);
        // This single append handle serves as both standard output and standard error and is made
        // inheritable so it can be placed in the handle list.
        WindowsFileSecurity.Inspect(errorOutput, allowWrite: false);
        if (!WindowsNative.SetHandleInformation(
                errorOutput,
                WindowsNative.HandleFlagInherit,
                WindowsNative.HandleFlagInherit))
            throw WindowsNative.Error("inherit startup output");
        // With a handle list attribute, the child inherits only these three handles even though
        // CreateProcess is called with bInheritHandles true. The package handle is already
        // inheritable because DuplicateForChild creates it that way.
        nint[] inheritedHandles =
        [
            packageHandle.DangerousGetHandle(), nullInput.DangerousGetHandle(),
            errorOutput.DangerousGetHandle()
        ];
        nuint attributeBytes = 0;
        // The sizing call is expected to return false, so success is judged by whether a nonzero
        // size was written back.
        WindowsSpawn.InitializeProcThreadAttributeList(0, 1, 0, ref attributeBytes);
        if (attributeBytes == 0) throw WindowsNative.Error("size inherited handle list");
        nint attributes = Marshal.AllocHGlobal((nint)attributeBytes);
        // Records whether the attribute list was initialized, so the finally block calls
        // DeleteProcThreadAttributeList only on a list that exists.
        bool initialized = false;
        nint commandLine = 0, environment = 0;
        try
        {
            if (!WindowsSpawn.InitializeProcThreadAttributeList(attributes, 1, 0, ref attributeBytes))
                throw WindowsNative.Error("initialize inherited handle list");
            initialized = true;
            // Pins the array so its address can be passed. The size is the count times the pointer
            // size, for example 3 × 8 = 24 bytes in a 64-bit process.
            fixed (nint* inherited = inheritedHandles)
                if (!WindowsSpawn.UpdateProcThreadAttribute(attributes, 0, WindowsSpawn.ProcThreadAttributeHandleList, (nint)inherited,
                        (nuint)(inheritedHandles.Length * nint.Size), 0, 0))
                    throw WindowsNative.Error("set inherited handle list");

            // The executable path becomes the first quoted token, and each argument follows it,
            // quoted the same way and separated by single spaces.
            string command = string.Join(' ', new[] { spec.ExecutablePath }.Concat(spec.Arguments).Select(QuoteArgument));
            if (command.Length >= 32_767)
                throw new ArgumentException("The registered launch arguments exceed the Windows command line limit.", nameof(spec));
            // CreateProcessW may write into its command-line buffer, so the command is copied into
            // unmanaged memory rather than passed as a managed string.
            commandLine = Marshal.StringToHGlobalUni(command);
            string systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // These eight variables make up the child's whole environment, since none are
            // inherited from this process. The package handle is written as a decimal number
            // because an inherited handle keeps the same value in the child.
            var variables = new[]
            {
                "TALDENIX_SERVICE_PACKAGE_HANDLE=" +
                    packageHandle.DangerousGetHandle().ToInt64().ToString(System.Globalization.CultureInfo.InvariantCulture),
                "TALDENIX_SERVICE_PACKAGE_DIGEST=" + pin.BuildDigest,
                "TALDENIX_SERVICE_PACKAGE_CACHE=" + pin.CachePath,
                "USERPROFILE=" + spec.UserHome, "TEMP=" + scratch.Path, "TMP=" + scratch.Path,
                "SystemRoot=" + systemRoot,
                "PATH=" + Path.Combine(systemRoot, "System32")
            };
            // Entries are sorted ignoring case, so for example PATH comes before SystemRoot. They
            // are joined with null characters and end in two more nulls, and StringToHGlobalUni
            // adds one further terminator.
            environment = Marshal.StringToHGlobalUni(string.Join('\0', variables.Order(StringComparer.OrdinalIgnoreCase)) + "\0\0");
            // UseStdHandles makes the child take these three handles as its standard streams. Size
            // is that of the extended structure, as required when ExtendedStartupInfoPresent is
            // set.
            var startup = new WindowsSpawn.StartupInfoEx
            {
                Startup = new WindowsSpawn.StartupInfo
                {
                    Size = (uint)Marshal.SizeOf<WindowsSpawn.StartupInfoEx>(),
                    Flags = WindowsSpawn.UseStdHandles,
                    Input = nullInput.DangerousGetHandle(), Output = errorOutput.DangerousGetHandle(),
                    Error = errorOutput.DangerousGetHandle()
                },
                Attributes = attributes
            };
            if (!WindowsSpawn.IsProcessInJob(WindowsNative.GetCurrentProcess(), 0, out bool inJob))
                throw WindowsNative.Error("inspect launch job");
            uint creationFlags = 0x0000_0008u /* DETACHED_PROCESS */ | 0x0000_0200u /* CREATE_NEW_PROCESS_GROUP */
                | WindowsSpawn.ExtendedStartupInfoPresent | WindowsSpawn.CreateUnicodeEnvironment;
            // The child asks to break away from a job only when this process is actually in one.
            if (inJob) creationFlags |= WindowsSpawn.CreateBreakawayFromJob;
            // The working directory is the Windows folder. A failure is reported as an Unavailable
            // protocol error, with the native error kept as the inner exception.
            if (!WindowsSpawn.CreateProcess(spec.ExecutablePath, commandLine, 0, 0, true,
                    creationFlags, environment, systemRoot, ref startup,
                    out WindowsSpawn.ProcessInformation information))
                throw new ServiceProtocolException(ServiceErrorCode.Unavailable,
                    "Local service protocol failed: Unavailable.",
                    WindowsNative.Error("launch independent service"));
            // The primary thread handle is not needed and is closed on return. The process handle
            // passes to ObserveAsync, which disposes it once the exit is read.
            using var thread = new SafeWaitHandle(information.Thread, true);
            var process = new SafeProcessHandle(information.Process, true);
            // The process ID is cast from uint to int in a checked context, so a value above
            // int.MaxValue throws OverflowException.
            return checked(new DetachedServiceProcess((int)information.ProcessId, ObserveAsync(process, (int)information.ProcessId)));
        }
        finally
        {
            if (commandLine != 0) Marshal.FreeHGlobal(commandLine);
            if (environment != 0) Marshal.FreeHGlobal(environment);
            if (initialized) WindowsSpawn.DeleteProcThreadAttributeList(attributes);
            // The attribute buffer is freed on every path, after the list inside it has been
            // deleted when it was initialized.
            Marshal.FreeHGlobal(attributes);
        }
    }

    private static SafeFileHandle OpenNull()
    {
        var attributes = new WindowsNative.SecurityAttributes
        {
            Length = (uint)Marshal.SizeOf<WindowsNative.SecurityAttributes>()
        };
        // Opens the NUL device for reading and writing. The attributes carry only their length, so
        // the handle does not start out inheritable.
        SafeFileHandle handle = WindowsNative.CreateFile("NUL",
            WindowsNative.GenericRead | WindowsNative.GenericWrite,
            WindowsNative.FileShareRead | WindowsNative.FileShareWrite, in attributes,
            WindowsNative.OpenExisting, 0, 0);
        if (!handle.IsInvalid) return handle;
        // The last error is read before Dispose, so closing the invalid handle cannot overwrite
        // it.
        int error = Marshal.GetLastPInvokeError();
        handle.Dispose();
        throw WindowsNative.Error("open isolated standard streams", error);
    }

    /// <summary>
    /// Quotes every argument, even a plain one. Backslashes are doubled and one more is added only
    /// when they come before a quote. For example, a\"b becomes "a\\\"b", while C:\dir keeps its
    /// single backslash.
    /// </summary>
    internal static string QuoteArgument(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // A null character would cut the string short in the null-terminated command-line buffer.
        if (value.Contains('\0')) throw new ArgumentException("A launch argument cannot contain a null character.", nameof(value));
        var result = new StringBuilder("\"");
        int slashes = 0;
        foreach (char character in value)
            if (character == '\\') { slashes++; continue; }
            else { result.Append('\\', character == '"' ? slashes * 2 + 1 : slashes); result.Append(character); slashes = 0; }
        // Trailing backslashes are doubled so that the closing quote is not read as escaped. For
        // example, C:\dir\ becomes "C:\dir\\".
        return result.Append('\\', slashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Polls with a zero-timeout wait every 100 ms until the process is signaled, then disposes the
    /// handle. It takes no cancellation token, so it runs until the process exits or a wait fails.
    /// </summary>
    internal static async Task<ServiceProcessExit> ObserveAsync(SafeProcessHandle process, int processId)
    {
        using (process)
            while (true)
            {
                uint wait = WindowsSpawn.WaitForSingleObject(process, 0);
                if (wait == WindowsNative.WaitObject0)
                {
                    if (!WindowsSpawn.GetExitCodeProcess(process, out uint exitCode)) throw WindowsNative.Error("read service exit");
                    // The exit code is reinterpreted without overflow checking, so 0xFFFFFFFF is
                    // reported as -1.
                    return new ServiceProcessExit(processId, unchecked((int)exitCode), null);
                }
                // Any wait result other than signaled or timed out is treated as an error rather
                // than retried.
                if (wait != WindowsNative.WaitTimeout) throw WindowsNative.Error("observe service exit");
                await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            }
    }
}

/// <summary>
/// A lease is held while its handle is open and valid; disposing it closes the handle and with it
/// any lock taken through that handle.
/// </summary>
internal sealed class WindowsFileLease : IServicePackageLease
{
    public WindowsFileLease(SafeFileHandle handle) => Handle = handle;
    internal SafeFileHandle Handle { get; }
    public bool IsHeld => !Handle.IsClosed && !Handle.IsInvalid;

    /// <summary>
    /// A shared lease opens read-only and allows only readers to share. An exclusive lease asks for
    /// write access, so the sharing modes of the two kinds conflict when they try to open the same
    /// file. Native code 32 on open, or a lock violation, returns null instead of throwing.
    /// </summary>
    internal static WindowsFileLease? TryAcquire(WindowsPrivateDirectory directory, string name, bool shared = false, bool allowDelete = false)
    {
        SafeFileHandle handle;
        try
        {
            handle = WindowsPrivateDirectory.OpenNative(directory.Child(name),
                shared ? WindowsNative.GenericRead
                    : WindowsNative.GenericRead | WindowsNative.GenericWrite,
                shared ? WindowsNative.FileShareRead
                    : allowDelete ? WindowsNative.FileShareRead | WindowsNative.FileShareWrite | WindowsNative.FileShareDelete
                        : WindowsNative.FileShareRead | WindowsNative.FileShareWrite,
                4u); // OPEN_ALWAYS
        }
        catch (IOException exception) when (exception.InnerException is Win32Exception native && native.NativeErrorCode == 32)
        { return null; }
        try
        {
            WindowsFileSecurity.Inspect(handle);
            if (!shared)
            {
                var overlapped = default(WindowsNative.Overlapped);
                // Locks one byte at offset zero without waiting, so a second exclusive holder
                // fails at once instead of blocking.
                if (!WindowsNative.LockFileEx(handle, WindowsNative.LockExclusive | WindowsNative.LockFailImmediately,
                    0, 1, 0, ref overlapped))
                {
                    int native = Marshal.GetLastPInvokeError();
                    if (native == WindowsNative.ErrorLockViolation) return null;
                    throw WindowsNative.Error("acquire ownership", native);
                }
            }
            var acquired = new WindowsFileLease(handle);
            // Clearing the local stops the finally block from closing the handle that the new
            // lease now owns.
            handle = null!;
            return acquired;
        }
        finally { handle?.Dispose(); }
    }

    /// <summary>
    /// Native code 2 on open returns false and code 32 returns true. Otherwise it tries the same
    /// one-byte lock: if the lock succeeds, no one else holds it, and closing the probe handle
    /// releases it again.
    /// </summary>
    internal static bool IsHeldElsewhere(WindowsPrivateDirectory directory, string name)
    {
        SafeFileHandle handle;
        try
        {
            handle = WindowsPrivateDirectory.OpenNative(directory.Child(name),
                WindowsNative.GenericRead | WindowsNative.GenericWrite,
                WindowsNative.FileShareRead | WindowsNative.FileShareWrite, WindowsNative.OpenExisting);
        }
        catch (IOException exception) when (exception.InnerException is Win32Exception native && native.NativeErrorCode == 2)
        { return false; }
        catch (IOException exception) when (exception.InnerException is Win32Exception native && native.NativeErrorCode == 32)
        { return true; }
        using (handle)
        {
            WindowsFileSecurity.Inspect(handle);
            // Probe with the same exclusive lock used by ownership.
            var overlapped = default(WindowsNative.Overlapped);
            if (WindowsNative.LockFileEx(handle, WindowsNative.LockExclusive | WindowsNative.LockFailImmediately,
                    0, 1, 0, ref overlapped)) return false;
            int error = Marshal.GetLastPInvokeError();
            if (error == WindowsNative.ErrorLockViolation) return true;
            throw WindowsNative.Error("probe ownership", error);
        }
    }
    // A shared package pin is adopted from its inherited exact-file handle.
    internal static WindowsFileLease AdoptShared(SafeFileHandle inherited, WindowsPrivateDirectory directory, string name)
    {
        // The inherited handle is inspected and then compared with a fresh open of the named file,
        // so a handle value that points at a different file is rejected.
        WindowsFileSecurity.Inspect(inherited);
        using SafeFileHandle exact = WindowsPrivateDirectory.OpenNative(directory.Child(name),
            WindowsNative.GenericRead, WindowsNative.FileShareRead,
            WindowsNative.OpenExisting);
        if (!WindowsNative.Inspect(inherited).SameFile(WindowsNative.Inspect(exact)))
            throw new InvalidDataException("The inherited package handle does not identify its permanent lease file.");
        // Clearing the inherit flag means later processes created with inheritance enabled do not
        // receive this handle by accident.
        if (!WindowsNative.SetHandleInformation(inherited, WindowsNative.HandleFlagInherit, 0))
            throw WindowsNative.Error("clear inherited package handle flag");
        return new WindowsFileLease(inherited);
    }

    /// <summary>
    /// Returns an inheritable duplicate with the same access; the lease keeps the original, and the
    /// caller must close the duplicate once the child has been created.
    /// </summary>
    internal SafeFileHandle DuplicateForChild()
    {
        if (!WindowsNative.DuplicateHandle(WindowsNative.GetCurrentProcess(), Handle,
            WindowsNative.GetCurrentProcess(), out SafeFileHandle child, 0, true, WindowsNative.DuplicateSameAccess))
            throw WindowsNative.Error("duplicate package pin");
        return child;
    }
    public void Dispose() => Handle.Dispose();
}
