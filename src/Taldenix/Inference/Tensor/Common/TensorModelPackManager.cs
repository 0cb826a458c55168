/*
 * Installs, checks, leases and removes model packs on disk for the definitions held by a
 * TensorModelCatalog. Each pack lives in a folder built from its escaped model id and revision;
 * installing reuses artifacts whose length and hash already match, downloads the rest through a
 * staging file, and writes pack.json before install.json. GetStatusAsync compares the manifest
 * with the definition and checks file lengths, while VerifyAsync adds the SHA-256 check.
 * InstallAsync and RemoveAsync are serialized by one semaphore, and RemoveAsync refuses a pack
 * while AcquireAsync leases on it remain unreleased.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>What an engine found installed: runnable packs, built-ins first, and packs whose architecture is retired.</summary>
public sealed record TensorInstalledReport(
    IReadOnlyList<TensorModelPackDefinition> Installed,
    IReadOnlyList<TensorUnsupportedPack> Unsupported)
{
    public static TensorInstalledReport Empty { get; } = new([], []);
}

/// <summary>An installed pack that no engine of this release can run, and why.</summary>
public sealed record TensorUnsupportedPack(TensorModelPackDefinition Definition, string Reason);

/// <summary>
/// Keeps model packs in one pack directory: <c>packs/&lt;model&gt;/&lt;revision&gt;/install.json</c> is the
/// manifest written last, <c>pack.json</c> beside it the full definition and <c>files/</c> the
/// artifacts. Installing downloads each artifact from its sources and verifies its length and
/// SHA-256 before the manifest is published; a lease keeps a pack from being removed while it runs.
/// </summary>
public sealed class TensorModelPackManager : ITensorModelPackManager, IDisposable
{
    private readonly TensorModelCatalog _catalog;
    /// <summary>
    /// Owned by this manager and disposed in Dispose; _http makes every download request through
    /// it, with the optional access settings.
    /// </summary>
    private readonly HttpClient _client = TensorSourceHttp.CreateClient();
    private readonly TensorSourceHttp _http;
    /// <summary>
    /// Count of live leases per pack, guarded by locking the dictionary itself; an entry is removed
    /// when its count reaches zero, so any entry means the pack is in use.
    /// </summary>
    private readonly Dictionary<TensorModelKey, int> _leases = new();
    /// <summary>
    /// A single-permit semaphore rather than a lock, because install and remove await inside the
    /// guarded section.
    /// </summary>
    private readonly SemaphoreSlim _mutations = new(1, 1);

    public TensorModelPackManager(TensorModelCatalog catalog, string rootDirectory, TensorSourceAccess? access = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        _catalog = catalog;
        // This property is named Directory, so the static file-system class has to be written as
        // System.IO.Directory further down.
        Directory = new TensorPackDirectory(rootDirectory);
        _http = new TensorSourceHttp(_client, access);
    }

    internal TensorPackDirectory Directory { get; }

    internal static string ManifestName(TensorModelKey key) => PackFolder(key) + "/install.json";

    internal static string DescriptionName(TensorModelKey key) => PackFolder(key) + "/pack.json";

    /// <summary>
    /// The relative path goes to the definition validator before it becomes part of a stored path;
    /// a path it rejects throws here.
    /// </summary>
    internal static string ArtifactName(TensorModelKey key, string relativePath)
    {
        TensorModelDefinitionValidator.ValidateRelativePath(relativePath);
        return PackFolder(key) + "/files/" + relativePath;
    }

    /// <summary>Whether a manifest records exactly the definition's key and artifacts (role, path, length, hash).</summary>
    internal static bool ManifestMatches(TensorModelPackDefinition definition, PersistedModelManifest manifest)
    {
        // Compares against a manifest built from the definition, so a pack installed from an older
        // or edited definition reads as Invalid; artifacts are matched with Contains, so their
        // order does not matter.
        var expected = PersistedModelManifest.Create(definition);
        return expected.ModelId == manifest.ModelId && expected.Revision == manifest.Revision
            && manifest.Artifacts is not null && expected.Artifacts.Count == manifest.Artifacts.Count
            && expected.Artifacts.All(artifact => manifest.Artifacts.Contains(artifact));
    }

    public Task<IReadOnlyList<TensorModelPackDefinition>> GetDefinitionsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(_catalog.Definitions);

    public Task<TensorModelPackDefinition> RegisterAsync(TensorModelPackDefinition definition, CancellationToken cancellationToken = default)
        => Task.FromResult(_catalog.Register(definition));

    public Task<TensorModelPackDefinition> GetRequiredDefinitionAsync(TensorModelKey key, CancellationToken cancellationToken = default)
        => Task.FromResult(_catalog.GetRequired(key));

    public async Task<TensorModelPackStatus> GetStatusAsync(TensorModelKey key, CancellationToken cancellationToken = default)
    {
        var definition = _catalog.GetRequired(key);
        // A missing manifest, or one that is not valid JSON, reads as null and is reported as
        // NotInstalled.
        var manifest = await ReadManifestAsync(key, cancellationToken).ConfigureAwait(false);
        if (manifest is null)
            return new(key, TensorModelPackState.NotInstalled);
        if (!ManifestMatches(definition, manifest))
            return new(key, TensorModelPackState.Invalid, "The installed manifest does not match the registered definition.");
        // Only existence and length are checked here, which keeps status cheap; hashing is left to
        // VerifyAsync.
        foreach (var artifact in definition.Artifacts)
        {
            var file = new FileInfo(Directory.GetPath(ArtifactName(key, artifact.RelativePath)));
            if (!file.Exists || file.Length != artifact.Length)
                return new(key, TensorModelPackState.Invalid, $"Artifact '{artifact.RelativePath}' is missing or has the wrong length.");
        }
        return new(key, TensorModelPackState.Installed);
    }

    public async Task<TensorModelPackStatus> VerifyAsync(TensorModelKey key, CancellationToken cancellationToken = default)
    {
        var status = await GetStatusAsync(key, cancellationToken).ConfigureAwait(false);
        if (status.State != TensorModelPackState.Installed)
            return status;
        // Runs only for packs that already pass the status check; both hashes are lowercased, so a
        // definition may give its SHA-256 in upper case.
        foreach (var artifact in _catalog.GetRequired(key).Artifacts)
        {
            await using var stream = File.OpenRead(Directory.GetPath(ArtifactName(key, artifact.RelativePath)));
            var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
            if (hash != artifact.Sha256.ToLowerInvariant())
                return new(key, TensorModelPackState.Invalid, $"Artifact '{artifact.RelativePath}' does not match its SHA-256.");
        }
        return status;
    }

    public async Task InstallAsync(TensorModelKey key, IProgress<TensorModelInstallProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The definition is looked up before the semaphore is taken, so an unknown key throws
        // without waiting for another install or removal.
        var definition = _catalog.GetRequired(key);
        await _mutations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            progress?.Report(new(TensorModelInstallStage.Checking));
            // Byte totals for progress; done also advances past reused artifacts, so with
            // artifacts of 100 and 300 bytes and the first already present, the second download
            // reports overall progress as 100 plus bytes copied out of 400.
            long total = definition.Artifacts.Sum(artifact => artifact.Length), done = 0;
            foreach (var artifact in definition.Artifacts)
            {
                var path = Directory.GetPath(ArtifactName(key, artifact.RelativePath));
                var existing = new FileInfo(path);
                // Short-circuits, so the file is hashed only when it exists and has the right
                // length.
                if (!existing.Exists || existing.Length != artifact.Length || !await HashMatchesAsync(path, artifact.Sha256, cancellationToken).ConfigureAwait(false))
                    await DownloadAsync(key, artifact, done, total, progress, cancellationToken).ConfigureAwait(false);
                done += artifact.Length;
            }
            progress?.Report(new(TensorModelInstallStage.Saving, OverallBytesTransferred: done, OverallTotalBytes: total));
            // The description goes first and the manifest last, so a manifest on disk always names a complete pack.
            await Directory.SaveAsync(DescriptionName(key), new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(definition, TensorJson.ModelPack)), cancellationToken).ConfigureAwait(false);
            await Directory.SaveAsync(ManifestName(key), new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(PersistedModelManifest.Create(definition), TensorJsonContext.Default.PersistedModelManifest)), cancellationToken).ConfigureAwait(false);
            progress?.Report(new(TensorModelInstallStage.Completed, OverallBytesTransferred: done, OverallTotalBytes: total));
        }
        catch (OperationCanceledException)
        {
            progress?.Report(new(TensorModelInstallStage.Cancelled));
            throw;
        }
        catch
        {
            progress?.Report(new(TensorModelInstallStage.Failed));
            throw;
        }
        finally { _mutations.Release(); }
    }

    public async Task<TensorModelImportResult> ImportAsync(TensorModelImportRequest request, IProgress<TensorModelInstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // When the resolver yields no definition, nothing is registered or installed and its
        // resolution is returned unchanged.
        var resolution = await request.Resolver.ResolveAsync(request.Selection, cancellationToken).ConfigureAwait(false);
        if (resolution.Definition is { } definition)
        {
            // The definition returned by the catalog, not the resolved one, is what gets installed
            // and reported back.
            definition = _catalog.Register(definition);
            await InstallAsync(definition.Key, progress, cancellationToken).ConfigureAwait(false);
            resolution = resolution with { Definition = definition };
        }
        return new(resolution);
    }

    public async Task<TensorModelPackLease> AcquireAsync(TensorModelKey key, CancellationToken cancellationToken = default)
    {
        var definition = _catalog.GetRequired(key);
        var status = await GetStatusAsync(key, cancellationToken).ConfigureAwait(false);
        if (status.State != TensorModelPackState.Installed)
            throw new TensorModelPackException(key, $"Model pack '{key}' is not installed: {status.Detail ?? status.State.ToString()}");
        // The count rises only after the status check succeeds, so a failed acquire never leaves a
        // lease behind.
        lock (_leases) _leases[key] = _leases.GetValueOrDefault(key) + 1;
        // Maps each artifact role to its absolute file path; two artifacts with the same role make
        // ToDictionary throw before the lease is returned, but after the count was raised.
        var artifacts = definition.Artifacts.ToDictionary(artifact => artifact.Role,
            artifact => Directory.GetPath(ArtifactName(key, artifact.RelativePath)), StringComparer.Ordinal);
        return new TensorModelPackLease(key, artifacts, () =>
        {
            // The release callback undoes the increment and drops the entry at zero, which is what
            // lets RemoveAsync proceed again.
            lock (_leases) { if (--_leases[key] == 0) _leases.Remove(key); }
            return ValueTask.CompletedTask;
        });
    }

    public async Task RemoveAsync(TensorModelKey key, CancellationToken cancellationToken = default)
    {
        await _mutations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The lease check runs while holding the semaphore, so no install of any pack can run
            // alongside the removal.
            lock (_leases)
                if (_leases.ContainsKey(key))
                    throw new TensorModelPackException(key, $"Model pack '{key}' is in use.");
            // The manifest is deleted before the folder, so a removal cut short leaves no manifest
            // naming a half-deleted pack.
            await Directory.DeleteAsync(ManifestName(key), cancellationToken).ConfigureAwait(false);
            var folder = Directory.GetPath(PackFolder(key));
            if (System.IO.Directory.Exists(folder))
                System.IO.Directory.Delete(folder, recursive: true);
        }
        finally { _mutations.Release(); }
    }

    /// <summary>
    /// Disposes the HTTP client and the semaphore; the manager cannot install or remove after this.
    /// </summary>
    public void Dispose()
    {
        _client.Dispose();
        _mutations.Dispose();
    }

    private static string PackFolder(TensorModelKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(key.ModelId);
        ArgumentException.ThrowIfNullOrWhiteSpace(key.Revision);
        // Both parts are escaped, so a model id "org/model" with revision "main" becomes
        // packs/org%2Fmodel/main and cannot add folder levels.
        return "packs/" + Uri.EscapeDataString(key.ModelId) + "/" + Uri.EscapeDataString(key.Revision);
    }

    private async Task<PersistedModelManifest?> ReadManifestAsync(TensorModelKey key, CancellationToken cancellationToken)
    {
        // OpenReadAsync gives null when no manifest exists.
        await using var content = await Directory.OpenReadAsync(ManifestName(key), cancellationToken).ConfigureAwait(false);
        if (content is null) return null;
        try { return await JsonSerializer.DeserializeAsync(content, TensorJsonContext.Default.PersistedModelManifest, cancellationToken).ConfigureAwait(false); }
        catch (JsonException) { return null; }
    }

    private static async Task<bool> HashMatchesAsync(string path, string sha256, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)) == sha256.ToLowerInvariant();
    }

    /// <summary>
    /// Tries each source in order and publishes the first copy that passes the length and hash
    /// checks. IO, HTTP and access failures are remembered and the next source is tried; other
    /// exceptions, including cancellation and the InvalidDataException thrown for an over-long or
    /// mismatching copy, are not caught and end the install.
    /// </summary>
    private async Task DownloadAsync(TensorModelKey key, TensorModelArtifactDefinition artifact, long before, long total,
        IProgress<TensorModelInstallProgress>? progress, CancellationToken cancellationToken)
    {
        if (artifact.Sources.Count == 0)
            throw new TensorModelPackException(key, $"Artifact '{artifact.RelativePath}' is not installed and has no download source.");
        Exception? last = null;
        foreach (var source in artifact.Sources)
        {
            // Each attempt gets its own staging file, opened with CreateNew so it never overwrites
            // an existing file.
            var staging = Directory.CreateStagingPath();
            try
            {
                // The inner using block closes the output before the length and hash check below
                // reads the file back.
                await using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
                {
                    // File sources are copied straight from their local path; only other sources
                    // make an HTTP request.
                    using var response = source.IsFile ? null : await _http.GetAsync(source, cancellationToken).ConfigureAwait(false);
                    await using var input = source.IsFile ? File.OpenRead(source.LocalPath) : await response!.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                    var buffer = new byte[1 << 20];
                    long copied = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        copied += read;
                        // Reading stops as soon as the copy exceeds the defined length, instead of
                        // pulling the rest of an oversized source.
                        if (copied > artifact.Length)
                            throw new InvalidDataException($"Artifact '{artifact.RelativePath}' is longer than its definition.");
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        progress?.Report(new(TensorModelInstallStage.Downloading, artifact.Role, copied, artifact.Length, before + copied, total));
                    }
                }
                if (new FileInfo(staging).Length != artifact.Length || !await HashMatchesAsync(staging, artifact.Sha256, cancellationToken).ConfigureAwait(false))
                    throw new InvalidDataException($"Artifact '{artifact.RelativePath}' does not match its length and SHA-256.");
                // Only a fully checked copy is moved into the pack's files folder.
                Directory.Publish(staging, ArtifactName(key, artifact.RelativePath));
                return;
            }
            catch (Exception exception) when (exception is IOException or HttpRequestException or UnauthorizedAccessException)
            {
                last = exception;
            }
            finally
            {
                // Runs after publishing as well; File.Delete does not throw when the staging file
                // is already gone.
                File.Delete(staging);
            }
        }
        // The last caught failure is kept as the inner exception.
        throw new TensorModelPackException(key, $"Artifact '{artifact.RelativePath}' could not be downloaded.", last);
    }
}

/// <summary>An engine kind: its setup definition and the folder name its packs are kept under.</summary>
public sealed record TensorEngineDefinition(Taldenix.Inference.Common.Setup.InferenceSetupDefinition Setup, string ModelStoreKey);
