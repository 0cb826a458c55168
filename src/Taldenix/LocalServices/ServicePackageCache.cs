/*
 * Keeps an on-disk cache of service builds, each published as a directory under builds named by
 * the lowercase hex SHA-256 of its canonical manifest bytes. Public operations first take the
 * exclusive catalog.lock in the root through AcquireCatalogAsync and then call a Locked method,
 * which assumes the caller already holds that lock. Installation verifies the source, copies it
 * into a staging directory, seals and re-verifies it, and only then renames it to its digest.
 * Readers get a pin holding a shared lease on the digest's lock file in leases, and removal needs
 * that lease exclusively. A preferred file in the root names the selected build, and removal
 * always skips that build.
 */
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices;

internal sealed class ServicePackageCache : IDisposable
{
    private readonly ServiceFileSystem fileSystem;
    private readonly ServicePackageFiles files;
    private readonly ServiceDirectory root;
    private readonly ServiceDirectory builds;
    private readonly ServiceDirectory leases;
    /// <summary>
    /// Names starting with this prefix are unfinished installs: CollectUnpreferredLocked skips them
    /// and CollectAbandonedStagingAsync deletes them.
    /// </summary>
    private const string StagingPrefix = ".install-";
    private ServicePackageCache(ServiceFileSystem fileSystem, ServiceDirectory root, ServiceDirectory builds, ServiceDirectory leases)
    {
        this.fileSystem = fileSystem;
        files = new ServicePackageFiles(fileSystem);
        this.root = root;
        this.builds = builds;
        this.leases = leases;
    }
    public string Path => root.Path;
    /// <summary>
    /// If opening builds or leases fails, the directories already opened are disposed before the
    /// exception is rethrown, so a half-open cache never escapes.
    /// </summary>
    public static ServicePackageCache Open(ServiceFileSystem fileSystem, string path)
    {
        var r = fileSystem.OpenPrivateDirectory(path); ServiceDirectory? b = null, l = null;
        try { b = fileSystem.OpenPrivateDirectory(System.IO.Path.Combine(r.Path, "builds")); l = fileSystem.OpenPrivateDirectory(System.IO.Path.Combine(r.Path, "leases")); return new(fileSystem, r, b, l); }
        catch { l?.Dispose(); b?.Dispose(); r.Dispose(); throw; }
    }
    /// <summary>
    /// Unlike Open, each missing directory is reported as a FileNotFoundException rather than being
    /// opened through OpenPrivateDirectory.
    /// </summary>
    internal static ServicePackageCache OpenExisting(ServiceFileSystem files, string path)
    {
        var r = files.OpenExistingPrivateDirectory(path) ?? throw new FileNotFoundException("The service cache is missing.");
        ServiceDirectory? b = null, l = null;
        try { b = files.OpenExistingPrivateDirectory(System.IO.Path.Combine(path, "builds")) ?? throw new FileNotFoundException("The service builds are missing."); l = files.OpenExistingPrivateDirectory(System.IO.Path.Combine(path, "leases")) ?? throw new FileNotFoundException("The service leases are missing."); return new(files, r, b, l); }
        catch { l?.Dispose(); b?.Dispose(); r.Dispose(); throw; }
    }

    public async Task<ServicePackagePin> InstallAsync(string sourceDirectory, ServicePackageManifest manifest, string expectedBuildDigest, CancellationToken cancellationToken = default)
    {
        // The catalog lock is held for the whole install, so concurrent installs, removals and
        // preferred changes are serialized.
        using var catalog = await AcquireCatalogAsync(cancellationToken).ConfigureAwait(false);
        return await InstallLockedAsync(sourceDirectory, manifest, expectedBuildDigest, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<ServicePackagePin> InstallLockedAsync(string sourceDirectory, ServicePackageManifest manifest, string expectedBuildDigest, CancellationToken cancellationToken)
    {
        // Reparsing the canonical bytes makes the manifest used for copying and verification
        // exactly the one whose bytes are hashed and written.
        var manifestBytes = manifest.CanonicalBytes();
        manifest = ServicePackageManifest.Parse(manifestBytes);
        var digest = Digest(expectedBuildDigest);
        // Digest lowercases the expected value, so an uppercase digest still matches the lowercase
        // hex computed here.
        if (Convert.ToHexStringLower(SHA256.HashData(manifestBytes)) != digest)
            throw new InvalidDataException("The payload manifest does not match its registered build identity.");
        var source = files.Root(sourceDirectory);
        // An already published build is not copied again; pinning it re-verifies the cached copy
        // instead of the source.
        if (Exists(BuildPath(digest)))
            return await PinLockedAsync(digest, cancellationToken).ConfigureAwait(false);
        await files.VerifyAsync(source, manifest, false, cancellationToken).ConfigureAwait(false);
        var temporaryName = StagingPrefix + Guid.NewGuid().ToString("N");
        var temporaryPath = System.IO.Path.Combine(builds.Path, temporaryName);
        // Only the directory's existence is needed here, so the handle is disposed at once.
        using (fileSystem.OpenPrivateDirectory(temporaryPath)) { }
        var published = false;
        Exception? failure = null;
        try
        {
            await CopyPayloadAsync(source, temporaryPath, manifest, manifestBytes, cancellationToken).ConfigureAwait(false);
            files.Seal(temporaryPath, manifest);
            await VerifyCachedAsync(temporaryPath, digest, cancellationToken).ConfigureAwait(false);
            // This is the last cancellation point; once the directory is renamed, the install
            // counts as done and is not rolled back.
            cancellationToken.ThrowIfCancellationRequested();
            builds.PublishDirectory(temporaryName, digest); published = true;
        }
        catch (Exception exception) { failure = exception; }
        // published can only be false after an exception was caught, so failure is set; if
        // removing the staging tree also fails, both errors are thrown together.
        if (!published) { try { fileSystem.RemoveTree(temporaryPath); } catch (Exception cleanup) { throw new AggregateException(failure!, cleanup); } }
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        return await PinLockedAsync(digest, cancellationToken).ConfigureAwait(false);
    }

    private async Task CopyPayloadAsync(string source, string destination, ServicePackageManifest manifest, byte[] manifestBytes, CancellationToken token)
    {
        // A parent path is shorter than any of its children, so ordering by length creates parents
        // before their subdirectories.
        foreach (var path in manifest.Directories.OrderBy(path => path.Length)) fileSystem.CreateDirectory(System.IO.Path.Combine(destination, path));
        foreach (var item in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            using var sourceHandle = fileSystem.Open(System.IO.Path.Combine(source, item.Path), false);
            using var input = new FileStream(sourceHandle, FileAccess.Read); FileStream? output = null; Exception? failure = null;
            try
            {
                output = fileSystem.CreateFile(System.IO.Path.Combine(destination, item.Path));
                // The payload is hashed while it is copied, so a file that changed after
                // VerifyAsync checked the source is caught here, not later.
                var copied = await ServicePackageFiles.HashAsync(input, item.Length, output, token).ConfigureAwait(false);
                if (!copied.Equals(item.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The source payload changed during installation.");
                await output.FlushAsync(token).ConfigureAwait(false); fileSystem.SyncFile(output);
            }
            catch (Exception exception) { failure = exception; }
            // The output stream is closed on both the success and failure paths before any
            // exception is rethrown.
            if (output is not null) await output.DisposeAsync().ConfigureAwait(false);
            if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
        // The manifest is written after all payload files and is the only file also flushed to the
        // device.
        var manifestPath = System.IO.Path.Combine(destination, ".service-package.json");
        var manifestStream = fileSystem.CreateFile(manifestPath);
        Exception? manifestFailure = null;
        try { await manifestStream.WriteAsync(manifestBytes, token).ConfigureAwait(false); await manifestStream.FlushAsync(token).ConfigureAwait(false); fileSystem.SyncFile(manifestStream); fileSystem.FlushDevice(manifestStream); }
        catch (Exception exception) { manifestFailure = exception; }
        await manifestStream.DisposeAsync().ConfigureAwait(false);
        if (manifestFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(manifestFailure).Throw();
    }

    /// <summary>
    /// Accepts a build only if its manifest is 1 to 4,194,304 bytes, is already byte-for-byte
    /// canonical, hashes to the digest, and the tree passes VerifyAsync in its cached mode.
    /// </summary>
    private async Task<ServicePackageManifest> VerifyCachedAsync(string path, string digest, CancellationToken token)
    {
        using var handle = fileSystem.Open(System.IO.Path.Combine(path, ".service-package.json"), false);
        fileSystem.InspectPrivate(handle, false, readOnly: true);
        using var stream = new FileStream(handle, FileAccess.Read);
        if (stream.Length == 0 || stream.Length > 4 * 1024 * 1024) throw new InvalidDataException("The cached manifest exceeds its size limit.");
        var bytes = new byte[checked((int)stream.Length)]; await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        var manifest = ServicePackageManifest.Parse(bytes); var canonical = manifest.CanonicalBytes();
        // Comparing the raw bytes with the canonical form rejects a reformatted manifest even when
        // it parses to the same content.
        if (!bytes.AsSpan().SequenceEqual(canonical) || Convert.ToHexStringLower(SHA256.HashData(canonical)) != digest)
            throw new InvalidDataException("The cached manifest does not match its immutable build identity.");
        await files.VerifyAsync(path, manifest, true, token).ConfigureAwait(false);
        return manifest;
    }

    public async Task<ServicePackagePin> PinAsync(string buildDigest, CancellationToken cancellationToken = default)
    {
        var digest = Digest(buildDigest);
        using var catalog = await AcquireCatalogAsync(cancellationToken).ConfigureAwait(false);
        return await PinLockedAsync(digest, cancellationToken).ConfigureAwait(false);
    }
    public async Task SetPreferredAsync(string buildDigest, CancellationToken cancellationToken = default)
    {
        var digest = Digest(buildDigest);
        using var catalog = await AcquireCatalogAsync(cancellationToken).ConfigureAwait(false);
        await SetPreferredLockedAsync(digest, cancellationToken).ConfigureAwait(false);
    }
    internal async Task SetPreferredLockedAsync(string digest, CancellationToken cancellationToken)
    {
        // Pinning first means only a present, fully verified build can be made preferred; the pin
        // is released after the file is written.
        using var pin = await PinLockedAsync(digest, cancellationToken).ConfigureAwait(false);
        root.PublishPrivateFile("preferred", Encoding.ASCII.GetBytes(digest), 4096);
    }
    public async Task<ServicePackagePin> PinPreferredAsync(CancellationToken cancellationToken = default)
    {
        using var catalog = await AcquireCatalogAsync(cancellationToken).ConfigureAwait(false);
        var preferred = Preferred() ?? throw new FileNotFoundException("No service build is selected.");
        return await PinLockedAsync(preferred, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false if the build is preferred, currently pinned, or not present.
    /// </summary>
    public async Task<bool> TryRemoveAsync(string buildDigest, CancellationToken cancellationToken = default)
    {
        var digest = Digest(buildDigest);
        using var catalog = await AcquireCatalogAsync(cancellationToken).ConfigureAwait(false);
        return RemoveLocked(digest, Preferred());
    }
    /// <summary>
    /// Caller must hold the catalog lock. Every directory name that is not staging goes through
    /// Digest before removal is attempted.
    /// </summary>
    internal int CollectUnpreferredLocked()
    {
        var preferred = Preferred(); var removed = 0;
        foreach (var path in Directory.EnumerateDirectories(builds.Path))
            if (!System.IO.Path.GetFileName(path).StartsWith(StagingPrefix, StringComparison.Ordinal) && RemoveLocked(Digest(System.IO.Path.GetFileName(path)), preferred)) removed++;
        return removed;
    }
    /// <summary>
    /// The exclusive lease cannot be taken while any pin holds the shared one, so a pinned build is
    /// skipped rather than deleted under a reader.
    /// </summary>
    private bool RemoveLocked(string digest, string? preferred)
    {
        if (preferred == digest) return false;
        using var removeLock = leases.TryAcquire(digest + ".lock");
        if (removeLock is null || !Exists(BuildPath(digest))) return false;
        // The build directory is inspected before deletion, so an unexpected tree is reported
        // instead of removed.
        using (var handle = fileSystem.Open(BuildPath(digest), true)) fileSystem.InspectPrivate(handle, true, readOnly: true, executable: true);
        fileSystem.RemoveTree(BuildPath(digest)); return true;
    }

    private async Task<ServicePackagePin> PinLockedAsync(string digest, CancellationToken token)
    {
        // On success the shared lease is owned by the returned pin; on failure it is disposed
        // here.
        var pin = leases.TryAcquire(digest + ".lock", shared: true) ?? throw new IOException("The service build is being collected.");
        try
        {
            var manifest = await VerifyCachedAsync(BuildPath(digest), digest, token).ConfigureAwait(false);
            return new ServicePackagePin(Path, BuildPath(digest), digest, manifest, pin);
        }
        catch { pin.Dispose(); throw; }
    }
    /// <summary>
    /// Polls for the lock every 25 ms until it is free, the caller cancels, or
    /// ServiceProtocol.ConnectDeadline passes, which cancels the linked token.
    /// </summary>
    internal async Task<IServicePackageLease> AcquireCatalogAsync(CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(Contracts.ServiceProtocol.ConnectDeadline);
        while (true)
        {
            deadline.Token.ThrowIfCancellationRequested();
            var acquired = root.TryAcquire("catalog.lock");
            if (acquired is not null) return acquired;
            await Task.Delay(TimeSpan.FromMilliseconds(25), deadline.Token).ConfigureAwait(false);
        }
    }
    internal string? Preferred()
    {
        // At most 4096 bytes are read, the same limit used when writing; the ASCII hex digest
        // decodes identically as UTF-8.
        var data = root.ReadPrivateFile("preferred", 4096);
        return data is null ? null : Digest(Encoding.UTF8.GetString(data));
    }
    private string BuildPath(string digest) => System.IO.Path.Combine(builds.Path, digest);
    private static string Digest(string value) { ServicePackageManifest.ValidateDigest(value); return value.ToLowerInvariant(); }
    /// <summary>
    /// GetAttributes works for both files and directories, so this checks any entry at the path.
    /// </summary>
    private static bool Exists(string path) { try { _ = File.GetAttributes(path); return true; } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; } }
    /// <summary>
    /// Disposes the directories in the reverse of the order they were opened.
    /// </summary>
    public void Dispose() { leases.Dispose(); builds.Dispose(); root.Dispose(); }

    public async Task<int> CollectAbandonedStagingAsync(CancellationToken cancellationToken = default)
    {
        using var catalog = await AcquireCatalogAsync(cancellationToken).ConfigureAwait(false);
        var removed = 0;
        foreach (var path in Directory.EnumerateDirectories(builds.Path, StagingPrefix + "*"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A staging name must be the prefix followed by a 32-digit GUID in N format; any other
            // entry stops the sweep with an error.
            if (!Guid.TryParseExact(System.IO.Path.GetFileName(path)[StagingPrefix.Length..], "N", out _)) throw new InvalidDataException("The service cache has an unrecognized staging entry.");
            fileSystem.RemoveTree(path);
            // At most 128 staging directories are removed per call, so a large backlog needs
            // repeated calls.
            if (++removed == 128) break;
        }
        return removed;
    }

    public async Task<ServicePackagePin> AdoptLaunchPinAsync(string expectedBuildDigest, CancellationToken cancellationToken = default)
    {
        var digest = Digest(expectedBuildDigest);
        using var catalog = await AcquireCatalogAsync(cancellationToken).ConfigureAwait(false);
        var lease = fileSystem.AdoptLaunchLease(leases, digest, Path);
        try
        {
            var manifest = await VerifyCachedAsync(BuildPath(digest), digest, cancellationToken).ConfigureAwait(false);
            // Clearing lease after the pin takes ownership stops the finally block from disposing
            // it; on any failure the adopted lease is disposed there.
            var pin = new ServicePackagePin(Path, BuildPath(digest), digest, manifest, lease); lease = null; return pin;
        }
        finally { lease?.Dispose(); }
    }
}
