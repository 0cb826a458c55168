using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

/// <summary>
/// Keeps a fingerprinted copy of a core plugin package under an installation root and records, in
/// one receipt file, which original candidate each copy came from so a later update can be rolled
/// back.
/// </summary>
public static class CorePackageRetention
{
    private const string ReceiptFileName = "retained-source.json";

    /// <summary>
    /// Arguments are checked here, outside the async method, so a null or blank argument throws to
    /// the caller at once instead of being stored in the returned task.
    /// </summary>
    public static Task<RetainedCorePackage> RetainAsync(
        IPluginPackageRuntime runtime,
        string installationRoot,
        CandidateKey source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(installationRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(source.SourceLocation);
        return RetainCoreAsync(runtime, installationRoot, source, cancellationToken);
    }

    private static async Task<RetainedCorePackage> RetainCoreAsync(
        IPluginPackageRuntime runtime,
        string installationRoot,
        CandidateKey source,
        CancellationToken cancellationToken)
    {
        string root = PluginPackageRuntime.AbsolutePath(installationRoot);
        string sourcePath = PluginPackageRuntime.AbsolutePath(source.SourceLocation);
        PluginPackageInventory sourceInventory = await runtime
            .InspectAsync(sourcePath, cancellationToken)
            .ConfigureAwait(false);
        ImmutableArray<PluginPackageFileDigest> sourceDigests =
            await MeasureAsync(sourceInventory, cancellationToken).ConfigureAwait(false);
        // The fingerprint is part of the directory name, so two different byte sets for the same
        // plugin id and version get separate destinations instead of overwriting each other.
        string fingerprint = PluginPackageFingerprint.Compute(sourceDigests);
        string destinationName = $"{source.PluginId}-{source.Version}-{fingerprint}";
        string destination = Path.Combine(root, destinationName);

        // An existing destination is reused only if it measures to the same fingerprint and passes
        // the service and manifest checks; otherwise retention fails and nothing is overwritten.
        if (Directory.Exists(destination))
        {
            // A retention destination is trusted ONLY through the same checks that validated
            // the source: a full fingerprint recomputation and a validated payload digest.
            PluginPackageInventory existing = await runtime
                .InspectAsync(destination, cancellationToken)
                .ConfigureAwait(false);
            string existingFingerprint = PluginPackageFingerprint.Compute(
                await MeasureAsync(existing, cancellationToken).ConfigureAwait(false));
            if (!string.Equals(existingFingerprint, fingerprint, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"The retention destination {destination} already exists with a different fingerprint " +
                    $"({existingFingerprint}); expected {fingerprint}.");
            }
            string existingServiceDigest = await ReadAndValidateServiceDigestAsync(
                destination, cancellationToken).ConfigureAwait(false);
            await VerifyManifestIdentityAsync(existing, source, existingServiceDigest, cancellationToken)
                .ConfigureAwait(false);

            return new RetainedCorePackage(
                new CandidateKey(source.PluginId, source.Version, destination),
                fingerprint,
                existingServiceDigest);
        }

        Directory.CreateDirectory(root);
        // All installation writes go through physical service paths: a redirected system
        // temporary directory must not relocate the install volume, so the staging directory
        // and the final Move share one volume and flush/rename chain.
        string physicalRoot = ToolPaths.Real(root);
        // The staging name gets a fresh GUID so concurrent retentions never share a staging
        // folder, and the leading dot keeps it apart from the plugin-version-fingerprint names of
        // finished copies.
        string staging = Path.Combine(physicalRoot, ".retain-" + Guid.NewGuid().ToString("N"));
        string package = Path.Combine(staging, "package");
        Directory.CreateDirectory(package);
        try
        {
            await CopyPackageAsync(sourceInventory, package, cancellationToken).ConfigureAwait(false);
            // Checked after the copy so a cancelled copy is never inspected or moved into place.
            cancellationToken.ThrowIfCancellationRequested();

            // The copy is accepted only when validated as an independent package measured
            // to the same fingerprint the source produced.
            PluginPackageInventory copied = await runtime
                .InspectAsync(package, cancellationToken)
                .ConfigureAwait(false);
            string copiedFingerprint = PluginPackageFingerprint.Compute(
                await MeasureAsync(copied, cancellationToken).ConfigureAwait(false));
            if (!string.Equals(copiedFingerprint, fingerprint, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"The retained copy fingerprint ({copiedFingerprint}) does not match the source ({fingerprint}).");
            }
            string serviceDigest = await ReadAndValidateServiceDigestAsync(package, cancellationToken)
                .ConfigureAwait(false);
            await VerifyManifestIdentityAsync(copied, source, serviceDigest, cancellationToken)
                .ConfigureAwait(false);

            // Built from the physical root, like the staging folder, so the Move below stays a
            // rename within one volume.
            string physicalDestination = Path.Combine(physicalRoot, destinationName);
            // Another retention may have finished the same destination while this copy was staged;
            // its result is accepted only under the same checks, and this staging copy is then
            // discarded by the finally block.
            if (Directory.Exists(physicalDestination))
            {
                // Force a content recheck against the same validation as above.
                PluginPackageInventory raceExisting = await runtime
                    .InspectAsync(physicalDestination, cancellationToken)
                    .ConfigureAwait(false);
                string raceFingerprint = PluginPackageFingerprint.Compute(
                    await MeasureAsync(raceExisting, cancellationToken).ConfigureAwait(false));
                if (!string.Equals(raceFingerprint, fingerprint, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "The retention destination " + physicalDestination + " was created concurrently with a different " +
                        $"fingerprint ({raceFingerprint}); expected {fingerprint}.");
                }
                string raceDigest = await ReadAndValidateServiceDigestAsync(
                    physicalDestination, cancellationToken).ConfigureAwait(false);
                await VerifyManifestIdentityAsync(raceExisting, source, raceDigest, cancellationToken)
                    .ConfigureAwait(false);
                return new RetainedCorePackage(
                    new CandidateKey(source.PluginId, source.Version, physicalDestination),
                    fingerprint,
                    raceDigest);
            }
            // The package folder is moved on its own, so the staging folder is left behind and
            // removed by the finally block on success and on failure.
            Directory.Move(package, physicalDestination);
            return new RetainedCorePackage(
                new CandidateKey(source.PluginId, source.Version, physicalDestination),
                fingerprint,
                serviceDigest);
        }
        finally
        {
            if (Directory.Exists(staging))
            {
                // Cleanup failures are swallowed so they cannot hide the result or the exception
                // already in flight; only IO and access errors are ignored.
                try { PluginPackageRuntime.DeleteFolder(staging); }
                catch (Exception cleanupFailure) when (cleanupFailure is IOException or UnauthorizedAccessException) { }
            }
        }
    }
    /// Returns the retained service package's authenticity digest after validating the
    /// manifest and every declared payload file against its length and SHA-256, and
    /// verifying executable permissions. Returns empty when the package carries no service.
    internal static async Task<string> ReadAndValidateServiceDigestAsync(
        string packageDirectory,
        CancellationToken cancellationToken = default)
    {
        string manifestPath = Path.Combine(packageDirectory, "service", "manifest.json");
        // A package without service/manifest.json yields an empty digest instead of failing;
        // VerifyManifestIdentityAsync rejects that only for the memory sessions plugin.
        if (!File.Exists(manifestPath)) return string.Empty;
        byte[] bytes = await File.ReadAllBytesAsync(manifestPath, cancellationToken).ConfigureAwait(false);
        Taldenix.LocalServices.ServicePackageManifest manifest =
            Taldenix.LocalServices.ServicePackageManifest.Parse(bytes);
        foreach (Taldenix.LocalServices.ServicePackageFile file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Manifest paths use '/' separators; each segment is joined onto service/payload, so
            // "bin/run" becomes payload/bin/run on any platform.
            string fullPath = file.Path.Split('/').Aggregate(
                Path.Combine(packageDirectory, "service", "payload"),
                Path.Combine);
            if (!File.Exists(fullPath))
                throw new InvalidDataException(
                    $"Service manifest declares '{file.Path}' which is absent from the payload.");
            // Length is compared before hashing, so a file of the wrong size fails without being
            // read in full.
            long length = new FileInfo(fullPath).Length;
            if (length != file.Length)
                throw new InvalidDataException(
                    $"Payload file '{file.Path}' has length {length} but manifest declares {file.Length}.");
            await using FileStream stream = new(
                fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            string actual = Convert.ToHexStringLower(
                await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
            // The computed hash is lowercase hex, so the comparison ignores case to accept a
            // manifest that writes the hash in uppercase.
            if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"Payload file '{file.Path}' SHA-256 {actual} does not match manifest {file.Sha256}.");
            // A null mode skips the permission check; the check runs only when the platform
            // reports a Unix mode, and any one of the user, group or other execute bits is enough.
            if (file.Executable && FileModes.Current.Read(fullPath) is { } mode &&
                (mode & (UnixFileMode.OtherExecute | UnixFileMode.GroupExecute | UnixFileMode.UserExecute)) == 0)
                throw new InvalidDataException(
                    $"Payload file '{file.Path}' is declared executable but has no executable permission set.");
        }
        return manifest.BuildDigest();
    }

    private static async Task VerifyManifestIdentityAsync(
        PluginPackageInventory inventory,
        CandidateKey expected,
        string serviceDigest,
        CancellationToken cancellationToken)
    {
        PluginPackageEntry manifestEntry = inventory.Entries
            .FirstOrDefault(e => e.RelativePath == "plugin.json" && !e.IsDirectory)
            ?? throw new InvalidDataException($"Package at {inventory.DirectoryPath} has no plugin.json.");
        await using FileStream manifestStream = PluginPackageRuntime.OpenRead(
            inventory.DirectoryPath, manifestEntry);
        PluginManifest manifest = await PluginManifestReader.ReadAsync(manifestStream, cancellationToken)
            .ConfigureAwait(false);
        if (!string.Equals(manifest.Id, expected.PluginId, StringComparison.Ordinal))
            throw new InvalidDataException(
                $"Package manifest id '{manifest.Id}' does not match candidate key '{expected.PluginId}'.");
        if (!string.Equals(manifest.Version, expected.Version, StringComparison.Ordinal))
            throw new InvalidDataException(
                $"Package manifest version '{manifest.Version}' does not match candidate key '{expected.Version}'.");
        if (manifest.Kind != FeatureKind.Plugin)
            throw new InvalidDataException(
                $"Package manifest kind '{manifest.Kind}' is not Plugin; core package retention requires a plugin.");
        // This plugin id must always carry a service, so an empty digest here means its service
        // manifest is missing.
        if (string.Equals(manifest.Id, "taldenix.memory.sessions", StringComparison.Ordinal)
            && string.IsNullOrEmpty(serviceDigest))
            throw new InvalidDataException(
                $"Memory plugin '{manifest.Id}' must carry a service manifest but its service digest is empty.");
    }

    private static async Task CopyPackageAsync(
        PluginPackageInventory source,
        string destination,
        CancellationToken cancellationToken)
    {
        foreach (PluginPackageEntry entry in source.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Entries are visited in inventory order; a file whose parent directory comes later in
            // the list depends on CopyFileAsync to create that parent.
            string target = Path.Combine(destination, entry.RelativePath);
            if (entry.IsDirectory)
            {
                Directory.CreateDirectory(target);
                continue;
            }
            await PluginPackageRuntime.CopyFileAsync(source, entry, target, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private static async Task<ImmutableArray<PluginPackageFileDigest>> MeasureAsync(
        PluginPackageInventory inventory,
        CancellationToken cancellationToken)
    {
        ImmutableArray<PluginPackageFileDigest>.Builder digests =
            ImmutableArray.CreateBuilder<PluginPackageFileDigest>();
        foreach (PluginPackageEntry entry in inventory.Entries)
        {
            // Directories add no digest, so only file paths and contents feed the fingerprint.
            if (entry.IsDirectory) continue;
            cancellationToken.ThrowIfCancellationRequested();
            await using FileStream stream = PluginPackageRuntime.OpenRead(inventory.DirectoryPath, entry);
            digests.Add(await PluginPackageFingerprint.ReadFileAsync(
                    entry.RelativePath, stream, cancellationToken)
                .ConfigureAwait(false));
        }
        return digests.ToImmutable();
    }

    /// Writes the core-retention source receipt that records which original candidate a
    /// retained package came from. Called once after a successful core retention so the
    /// receipt's ServiceBuildDigest matches the retained package's service manifest digest.
    public static Task<CorePackageSourceReceipt> WriteSourceReceiptAsync(
        IPluginPackageRuntime runtime,
        string retentionRoot,
        CandidateKey originalSource,
        RetainedCorePackage retained,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentException.ThrowIfNullOrWhiteSpace(retentionRoot);
        ArgumentNullException.ThrowIfNull(originalSource);
        ArgumentNullException.ThrowIfNull(retained);
        return WriteSourceReceiptCoreAsync(runtime, retentionRoot, originalSource, retained, cancellationToken);
    }

    private static async Task<CorePackageSourceReceipt> WriteSourceReceiptCoreAsync(
        IPluginPackageRuntime runtime,
        string retentionRoot,
        CandidateKey originalSource,
        RetainedCorePackage retained,
        CancellationToken cancellationToken)
    {
        // Verify the retained package bytes before receipting — the production path
        // must not accept a stale or mismatching ServiceBuildDigest just because the
        // caller already has a RetainedCorePackage in hand.
        string retainedAbsolute = PluginPackageRuntime.AbsolutePath(retained.Candidate.SourceLocation);
        // The bytes are checked again on disk before the receipt is written, because the package
        // may have changed since it was retained.
        await VerifyRetainedPackageBytesAsync(
            runtime, retainedAbsolute,
            retained.PackageFingerprint, retained.ServiceBuildDigest,
            retained.Candidate, cancellationToken).ConfigureAwait(false);
        CorePackageSourceReceipt receipt = new(
            originalSource, retained.Candidate,
            retained.PackageFingerprint, retained.ServiceBuildDigest);

        string absoluteRoot = PluginPackageRuntime.AbsolutePath(retentionRoot);
        Directory.CreateDirectory(absoluteRoot);
        string receiptFile = Path.Combine(absoluteRoot, ReceiptFileName);

        // Read existing receipts so multiple sequential core updates can all be
        // rolled back independently. Existing-file parse errors are surfaced rather
        // than orphaning a retained package.
        string tmpFile = receiptFile + ".tmp-" + Guid.NewGuid().ToString("N");
        List<CorePackageSourceReceipt> entries = [];
        if (File.Exists(receiptFile))
        {
            byte[] existingBytes = await File.ReadAllBytesAsync(receiptFile, cancellationToken)
                .ConfigureAwait(false);
            CorePackageSourceReceipt[]? existing =
                JsonSerializer.Deserialize<CorePackageSourceReceipt[]>(existingBytes, ReceiptSerializerOptions);
            if (existing is null)
            {
                throw new InvalidDataException(
                    receiptFile + " contains null after deserialization; will not overwrite.");
            }
            // Duplicate originals would make a later lookup ambiguous, so the file is left as it
            // is instead of being rewritten.
            if (existing.GroupBy(e => e.OriginalCandidate).Any(g => g.Count() > 1))
            {
                throw new InvalidDataException(
                    receiptFile + " contains duplicate OriginalCandidate entries; will not overwrite.");
            }
            // Any earlier receipt for the same original is replaced, keeping at most one entry per
            // original candidate.
            entries.AddRange(existing.Where(e => e.OriginalCandidate != originalSource));
        }
        entries.Add(receipt);

        try
        {
            // The receipt list is written to a unique temp file and then renamed over the receipt,
            // so readers see either the old list or the new one, never a partial file.
            await File.WriteAllBytesAsync(tmpFile,
                JsonSerializer.SerializeToUtf8Bytes(entries.ToArray(), ReceiptSerializerOptions),
                cancellationToken).ConfigureAwait(false);
            File.Move(tmpFile, receiptFile, overwrite: true);
        }
        catch
        {
            try { File.Delete(tmpFile); } catch { }
            throw;
        }
        return receipt;
    }

    /// <summary>
    /// Unknown members, missing required constructor parameters and nulls in non-nullable
    /// properties fail deserialization instead of producing a receipt with default values.
    /// </summary>
    private static readonly JsonSerializerOptions ReceiptSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
    };

    /// Searches the acquisition root for a physically verified candidate that retained the given original source.
    /// The search consults `retained-source.json` for an exact original match,
    /// requires the retained package to be a direct child, then re-verifies its
    /// manifest identity and package fingerprint.
    internal static async Task<RetainedCorePackage?> FindVerifiedAcquisitionCandidateAsync(
        IPluginPackageRuntime runtime,
        string acquisitionRoot,
        CandidateKey originalSource,
        CancellationToken cancellationToken)
    {
        string absRoot = PluginPackageRuntime.AbsolutePath(acquisitionRoot);
        string receiptFile = Path.Combine(absRoot, ReceiptFileName);
        if (!File.Exists(receiptFile)) return null;

        // A torn or incompatible receipt is not evidence and must not stop a rollback;
        // anything but a usable matching exact original candidate means "unknown" here.
        byte[] bytes;
        // Only IOException is turned into "no candidate"; other read failures, such as
        // cancellation or access denial, still propagate.
        try { bytes = await File.ReadAllBytesAsync(receiptFile, cancellationToken).ConfigureAwait(false); }
        catch (IOException) { return null; }
        CorePackageSourceReceipt[]? receipts;
        try
        {
            receipts = JsonSerializer.Deserialize<CorePackageSourceReceipt[]>(bytes, ReceiptSerializerOptions);
        }
        catch (JsonException) { return null; }
        if (receipts is null) return null;
        CorePackageSourceReceipt[] matches = receipts.Where(e => e.OriginalCandidate == originalSource).ToArray();
        // Zero matches or several matches both count as no evidence.
        if (matches.Length != 1) return null;
        CorePackageSourceReceipt match = matches[0];
        // A receipt that maps an original to a retained copy with a different id or version is
        // ignored.
        if (!string.Equals(match.OriginalCandidate.PluginId, match.RetainedCandidate.PluginId, StringComparison.Ordinal)
            || !string.Equals(match.OriginalCandidate.Version, match.RetainedCandidate.Version, StringComparison.Ordinal))
            return null;

        // Verify the retained path exists and is a direct child of the acquisition root.
        string retainedAbsolute = PluginPackageRuntime.AbsolutePath(match.RetainedCandidate.SourceLocation);
        if (!Directory.Exists(retainedAbsolute)) return null;
        // Path containment is exact rather than lexical. A sibling path that only starts
        // with the trusted root's name is not contained, and neither is any redirected
        // component under that name.
        string parent = Path.GetDirectoryName(retainedAbsolute) ?? string.Empty;
        // Real paths on both sides resolve any redirected component, so a symlinked folder under
        // the root that points elsewhere fails this comparison.
        if (!string.Equals(ToolPaths.Real(parent), ToolPaths.Real(absRoot), StringComparison.Ordinal)) return null;

        // Re-verify the retained package bytes — receipt metadata is not authoritative.
        // The retained directory must contain a manifest that matches its identity,
        // produce the same package fingerprint, and carry the same service manifest digest.
        try
        {
        await VerifyRetainedPackageBytesAsync(
            runtime, retainedAbsolute,
            match.PackageFingerprint, match.ServiceBuildDigest,
            match.RetainedCandidate, cancellationToken).ConfigureAwait(false);
        }
        // A retained directory that exists but whose manifest is corrupt or whose
        // package fingerprint no longer matches is not evidence and must not stop
        // a rollback decision.
        catch (Exception mismatch) when (mismatch is InvalidOperationException or InvalidDataException)
        { return null; }

        return new RetainedCorePackage(
            match.RetainedCandidate, match.PackageFingerprint, match.ServiceBuildDigest);
    }

    /// Fails closed unless the retained directory is a fully validated package: manifest identifies the candidate,
    /// package fingerprint recomputes to the expected bytes, and the service manifest matches the expected service build digest.
    private static async Task VerifyRetainedPackageBytesAsync(
        IPluginPackageRuntime runtime,
        string packageDir,
        string expectedFingerprint,
        string expectedServiceDigest,
        CandidateKey expectedIdentity,
        CancellationToken cancellationToken)
    {
        PluginPackageInventory inventory = await runtime
            .InspectAsync(packageDir, cancellationToken)
            .ConfigureAwait(false);
        string actualFingerprint = PluginPackageFingerprint.Compute(
            await MeasureAsync(inventory, cancellationToken).ConfigureAwait(false));
        if (!string.Equals(actualFingerprint, expectedFingerprint, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Package fingerprint mismatch: expected {expectedFingerprint}, computed {actualFingerprint}.");
        // The digest is empty when there is no service manifest, so the expected digest must also
        // be empty for such a package.
        string? serviceDigest = await ReadAndValidateServiceDigestAsync(packageDir, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(serviceDigest, expectedServiceDigest, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Service digest mismatch: expected {expectedServiceDigest}, computed {serviceDigest}.");
        await VerifyManifestIdentityAsync(inventory, expectedIdentity, serviceDigest, cancellationToken)
            .ConfigureAwait(false);
    }
}
