/*
 * Tracks which native drivers the host can hand to engines: catalogs registered per inference
 * generation, downloaded installs found on disk or fetched, and leases that engines hold on the
 * directories they were given. Every shared collection is read and changed only under the gate
 * lock, and subscribers are notified after the lock is released. The expected order is
 * InitializeAsync to load existing installs, RegisterPackageAsync for each generation, then
 * ActivatePackageAsync to choose the catalog the panel and offer use. An install runs in a private
 * staging folder and is moved into place only after its size and digest check out and its record
 * is written. Removal and retention deletions wait for leases, so a directory is never deleted
 * while the store still has a lease recorded for it.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Engines;

namespace Taldenix.Agent.Host.Core.Drivers;

/// <summary>
/// The host's driver store. Each inference generation registers the package it runs from; the
/// package's <see cref="DriverCatalogFile"/> lists the drivers it bundles and the ones that can be
/// downloaded from the release base. Downloaded drivers are checked against the catalog's size and
/// SHA-256, unpacked under <c>drivers/</c> in the data directory with an install record, and then
/// offered to engines as leased candidates. A removed driver that an engine still holds is deleted
/// when its last lease is released.
/// </summary>
public sealed class DriverStore : IDriverLeases, IChangeNotifier
{
    /// <summary>Where downloadable driver archives are fetched from, by their catalog file name.</summary>
    public static Uri DefaultReleaseBase { get; } = new("https://downloads.taldenix.example/drivers/");

    /// <summary>
    /// Web defaults give camel-case names and case-insensitive reads for the install records.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string root;
    private readonly Uri releaseBase;
    private readonly DriverPrerequisites prerequisites;
    private readonly HttpClient http;
    private readonly TimeProvider time;
    private readonly Lock gate = new();
    private readonly ChangeSignal changes = new(nameof(DriverStore));
    /// <summary>
    /// Keyed by generation, so an older generation keeps its catalog for leasing after another is
    /// activated.
    /// </summary>
    private readonly Dictionary<InferenceGenerationIdentity, (DriverPackage Package, DriverPackageCatalog Catalog)> packages = [];
    /// <summary>
    /// Maps each downloaded install to its directory; bundled drivers are never stored here.
    /// </summary>
    private readonly Dictionary<DriverInstallKey, string> installed = [];
    /// <summary>
    /// Several leases can point to one install; an install counts as held while any lease maps to
    /// it.
    /// </summary>
    private readonly Dictionary<DriverLeaseId, DriverInstallKey> leases = [];
    /// <summary>
    /// Installs whose removal was asked for while leased; they are deleted when their last lease is
    /// released.
    /// </summary>
    private readonly HashSet<DriverInstallKey> removing = [];
    /// <summary>
    /// Present only while an install runs; its presence blocks a second install of the same driver
    /// and variant.
    /// </summary>
    private readonly Dictionary<(string DriverId, string Variant), (DriverInstallProgress Progress, CancellationTokenSource Cancel)> installing = [];
    private readonly Dictionary<(string DriverId, string Variant), string> failures = [];
    private readonly Dictionary<string, EngineLoadReport> loads = new(StringComparer.Ordinal);
    private ImmutableHashSet<string> retained = ImmutableHashSet<string>.Empty;
    private InferenceGenerationIdentity? active;
    private string? catalogProblem;
    private DriverOffer? pendingOffer;
    /// <summary>
    /// Set once an offer is made and never cleared in this class, so one store instance offers at
    /// most once.
    /// </summary>
    private bool offered;

    public DriverStore(string dataDirectory, string rid, Uri releaseBase, DriverPrerequisites prerequisites, HttpClient http, TimeProvider time)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        ArgumentException.ThrowIfNullOrEmpty(rid);
        // Everything the store writes lives under this absolute drivers folder in the data
        // directory.
        root = Path.Combine(Path.GetFullPath(dataDirectory), "drivers");
        Rid = rid;
        this.releaseBase = releaseBase;
        this.prerequisites = prerequisites;
        this.http = http;
        this.time = time;
    }

    public string Rid { get; }

    /// <summary>The store as the driver settings panel and the offer prompt draw it.</summary>
    public DriverStoreView Current
    {
        get
        {
            // The view is built under the lock so rows, installs and the offer come from one
            // consistent state.
            lock (gate) return View();
        }
    }

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>Reads the install records of every downloaded driver and clears what an interrupted install left.</summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Staging is cleared first so a record written by an interrupted install is not found and
        // mistaken for a finished one.
        Directory.CreateDirectory(root);
        DeleteQuietly(Path.Combine(root, ".staging"));
        var found = new Dictionary<DriverInstallKey, string>();
        foreach (var record in Directory.EnumerateFiles(root, DriverCatalogFile.InstallRecordName, SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var key = JsonSerializer.Deserialize<DriverInstallKey>(File.ReadAllBytes(record), Json);
                // Records for another runtime identifier are skipped; the record's folder becomes
                // the install directory.
                if (key is not null && key.Rid == Rid) found[key] = Path.GetDirectoryName(record)!;
            }
            catch (Exception error) when (error is JsonException or IOException)
            {
                Serilog.Log.Warning(error, "The driver install record {Record} is unreadable", record);
            }
        }
        lock (gate)
        {
            // Found installs are merged into the map, replacing any directory already known for
            // the same key.
            foreach (var (key, directory) in found) installed[key] = directory;
        }
        changes.Send();
        return Task.CompletedTask;
    }

    /// <summary>Reads the catalog of the package an inference generation runs from.</summary>
    public async Task RegisterPackageAsync(DriverPackage package, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        DriverPackageCatalog catalog;
        try
        {
            // An unreadable catalog is kept as the store's catalog problem for the panel and then
            // rethrown; a runtime identifier mismatch below throws without setting it.
            catalog = await DriverCatalogFile.ReadAsync(package.Directory, package.PackageId, package.PackageVersion, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException error)
        {
            lock (gate) catalogProblem = error.Message;
            changes.Send();
            throw;
        }
        if (catalog.Catalog.Identity.Rid != Rid)
            throw new InvalidDataException($"The package's drivers are for {catalog.Catalog.Identity.Rid}, not {Rid}.");
        lock (gate)
        {
            // Registering again for the same owner replaces its package and catalog and clears any
            // earlier catalog problem.
            packages[package.Owner] = (package, catalog);
            catalogProblem = null;
        }
        changes.Send();
    }

    /// <summary>Makes a registered generation's catalog the one the store shows and offers.</summary>
    public Task ActivatePackageAsync(InferenceGenerationIdentity owner)
    {
        lock (gate)
        {
            // A generation must be registered before it can be activated.
            if (!packages.ContainsKey(owner)) throw new InvalidOperationException("The generation has no registered driver package.");
            active = owner;
        }
        changes.Send();
        return Task.CompletedTask;
    }

    /// <summary>Forgets a generation's package; its leases stay until released.</summary>
    public Task RetirePackageAsync(InferenceGenerationIdentity owner)
    {
        lock (gate)
        {
            // Only the catalog is dropped; installed drivers and leases stay, and later cleanup
            // happens in SetRetainedPackagesAsync.
            packages.Remove(owner);
            if (active == owner) active = null;
        }
        changes.Send();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The package sources a rollback may return to. Downloaded drivers that neither a registered
    /// package nor one of these lists, and that no engine holds, are deleted.
    /// </summary>
    public async Task SetRetainedPackagesAsync(IEnumerable<string> sourceLocations, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceLocations);
        var kept = sourceLocations.ToImmutableHashSet(StringComparer.Ordinal);
        var listed = new HashSet<DriverInstallKey>();
        foreach (var location in kept)
        {
            try
            {
                // Only the keys of the catalog's entries are used, so the package id and version
                // passed here do not affect the result.
                var catalog = await DriverCatalogFile.ReadAsync(location, "retained", "0", cancellationToken).ConfigureAwait(false);
                listed.UnionWith(catalog.Entries.Select(entry => entry.Key));
            }
            catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // A retained location that cannot be read adds no drivers but stays in the
                // retained set.
                Serilog.Log.Information("The retained package {Location} lists no drivers: {Reason}", location, error.Message);
            }
        }
        List<string> stale;
        lock (gate)
        {
            retained = kept;
            // Registered packages are always kept, whether or not they are active.
            listed.UnionWith(packages.Values.SelectMany(package => package.Catalog.Entries.Select(entry => entry.Key)));
            // An install is deleted only when no retained or registered catalog lists it and no
            // lease holds it; with installs A, B and C, A registered, B retained and C unleased,
            // only C's folder is deleted.
            var unused = installed.Keys.Where(key => !listed.Contains(key) && !leases.ContainsValue(key)).ToList();
            stale = [.. unused.Select(key => installed[key])];
            foreach (var key in unused) installed.Remove(key);
        }
        // Folders are deleted outside the lock, after their keys have left the map, so no new
        // lease can be given out for them.
        foreach (var directory in stale) DeleteQuietly(directory);
        if (stale.Count > 0) changes.Send();
    }

    /// <summary>A model is about to load: once per run, offer the supported drivers that are not installed yet.</summary>
    public void OfferForModelLoad()
    {
        lock (gate)
        {
            // Returns while an offer is pending or after one has already been made.
            if (offered || pendingOffer is not null) return;
            // Only rows in the NotInstalled state are offered, so failed rows and rows with an
            // older version installed are left out.
            var missing = Rows().Where(row => !row.Bundled && row.Support.Supported && row.State == DriverVariantState.NotInstalled).ToList();
            if (missing.Count == 0) return;
            offered = true;
            pendingOffer = new DriverOffer(missing);
        }
        changes.Send();
    }

    /// <summary>Answers the pending offer: the chosen variants start installing, the rest are left alone.</summary>
    public Task AnswerOfferAsync(IReadOnlyCollection<(string DriverId, string Variant)> chosen)
    {
        ArgumentNullException.ThrowIfNull(chosen);
        // Clearing the offer does not reset the offered flag, so declining everything ends offers
        // for this store.
        lock (gate) pendingOffer = null;
        changes.Send();
        // Each install starts without being awaited; outcomes show up on the variant rows through
        // change notifications.
        foreach (var (driverId, variant) in chosen) _ = InstallAsync(driverId, variant);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Downloads, checks and unpacks one variant of the active catalog. A failure is kept on the
    /// variant's row rather than thrown.
    /// </summary>
    public async Task InstallAsync(string driverId, string variant)
    {
        DriverCatalogEntry entry;
        CancellationTokenSource cancel;
        lock (gate)
        {
            // An unknown driver or variant, or no active catalog, throws here, inside the async
            // method.
            entry = ActiveCatalog()?.Entries.FirstOrDefault(item => item.Artifact.DriverId == driverId && item.Artifact.Variant == variant)
                ?? throw new ArgumentException($"The driver catalog has no {driverId} {variant}.");
            // Bundled variants, installs of this exact key and variants already in flight return
            // without doing anything.
            if (entry.Artifact.Bundled || installed.ContainsKey(entry.Key) || installing.ContainsKey((driverId, variant))) return;
            cancel = new CancellationTokenSource();
            // Progress starts at zero of the catalog size, or of zero when the catalog gives no
            // size; any failure from an earlier attempt is cleared.
            installing[(driverId, variant)] = (new DriverInstallProgress(DriverInstallPhase.Downloading, 0, entry.Artifact.Size ?? 0), cancel);
            failures.Remove((driverId, variant));
        }
        changes.Send();
        // Each attempt gets its own staging folder, so the archive file can be created with
        // CreateNew.
        var staging = Path.Combine(root, ".staging", Guid.NewGuid().ToString("N"));
        try
        {
            var directory = await DownloadAndUnpackAsync(entry, staging, cancel.Token).ConfigureAwait(false);
            lock (gate) installed[entry.Key] = directory;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException
            or UnauthorizedAccessException or OperationCanceledException)
        {
            lock (gate)
            {
                // A cancelled install records no failure, so its row falls back to its earlier
                // state rather than Failed.
                if (error is not OperationCanceledException) failures[(driverId, variant)] = error.Message;
            }
            Serilog.Log.Warning(error, "The {DriverId} {Variant} driver did not install", driverId, variant);
        }
        finally
        {
            DeleteQuietly(staging);
            // The entry is removed under the lock before the source is disposed, so CancelInstall,
            // which looks it up under the same lock, cannot reach a disposed source.
            lock (gate) installing.Remove((driverId, variant));
            cancel.Dispose();
            changes.Send();
        }
    }

    /// <summary>Stops an install in flight; the variant goes back to not installed.</summary>
    public void CancelInstall(string driverId, string variant)
    {
        lock (gate)
        {
            // Does nothing when no install of that variant is running.
            if (installing.TryGetValue((driverId, variant), out var running)) running.Cancel.Cancel();
        }
    }

    /// <summary>Deletes a downloaded driver now, or once the last engine holding it lets go.</summary>
    public Task RemoveAsync(DriverInstallKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        string? directory = null;
        lock (gate)
        {
            if (!installed.TryGetValue(key, out var found)) return Task.CompletedTask;
            // While any lease holds the install it is only marked; ReleaseAsync deletes it when
            // the last lease goes.
            if (leases.ContainsValue(key)) removing.Add(key);
            else
            {
                installed.Remove(key);
                directory = found;
            }
        }
        if (directory is not null) DeleteQuietly(directory);
        // Listeners are notified whether the folder was deleted now or only marked for removal.
        changes.Send();
        return Task.CompletedTask;
    }

    /// <summary>Keeps the engine's latest load report per connection, for the driver panel.</summary>
    public Task RecordLoadAsync(EngineLoadReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // A later report for the same connection replaces the earlier one.
        lock (gate) loads[report.ConnectionId] = report;
        changes.Send();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The owner's bundled and installed variants of <paramref name="driverId"/>, in catalog order,
    /// each leased until <see cref="ReleaseAsync"/>. Variants this system cannot run are left out.
    /// </summary>
    public Task<IReadOnlyList<DriverCandidate>> AcquireCandidatesAsync(InferenceGenerationIdentity owner, string driverId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(owner);
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            // Candidates come from the owner's own catalog rather than the active one, so a
            // generation that is still running keeps its drivers after a newer one is activated.
            if (!packages.TryGetValue(owner, out var registered))
                throw new InvalidOperationException("The generation has no registered driver package.");
            var candidates = new List<DriverCandidate>();
            foreach (var entry in registered.Catalog.Entries.Where(entry => entry.Artifact.DriverId == driverId))
            {
                string? directory = entry.Artifact.Bundled
                    ? Path.Combine(registered.Package.Directory, entry.Artifact.BundledDirectory!)
                    : installed.GetValueOrDefault(entry.Key);
                // Entries with no directory, installs marked for removal and variants whose
                // backends this system cannot run are skipped.
                if (directory is null || removing.Contains(entry.Key) || !prerequisites.Check(entry.Backends).Supported) continue;
                var lease = new DriverLeaseId(Guid.NewGuid());
                // The lease is recorded inside the lock, so a concurrent RemoveAsync or retention
                // pass sees the install as held.
                leases[lease] = entry.Key;
                // The order index counts only the candidates kept; with entries a (unsupported), b
                // and c, b gets 0 and c gets 1.
                candidates.Add(new DriverCandidate(entry.Key, directory, entry.Artifact.Native, entry.Artifact.Files, candidates.Count, lease));
            }
            return Task.FromResult<IReadOnlyList<DriverCandidate>>(candidates);
        }
    }

    public ValueTask ReleaseAsync(DriverLeaseId lease)
    {
        string? directory = null;
        lock (gate)
        {
            // An unknown or already released lease returns without changes.
            if (!leases.Remove(lease, out var key)) return ValueTask.CompletedTask;
            // The folder is deleted only when removal was asked for and this was the last lease;
            // with two leases, the first release keeps the folder and the second deletes it.
            if (removing.Contains(key) && !leases.ContainsValue(key))
            {
                removing.Remove(key);
                if (installed.Remove(key, out var found)) directory = found;
            }
        }
        if (directory is not null)
        {
            DeleteQuietly(directory);
            changes.Send();
        }
        return ValueTask.CompletedTask;
    }

    private async Task<string> DownloadAndUnpackAsync(DriverCatalogEntry entry, string staging, CancellationToken cancellationToken)
    {
        var artifact = entry.Artifact;
        var key = (artifact.DriverId, artifact.Variant);
        Directory.CreateDirectory(staging);
        var archive = Path.Combine(staging, artifact.FileName);
        // Reading only headers first lets the body stream to disk in 64 KiB chunks instead of
        // being buffered in memory.
        using (var response = await http.GetAsync(new Uri(releaseBase, artifact.FileName), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
            var buffer = new byte[65536];
            long received = 0;
            var reported = time.GetTimestamp();
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                received += read;
                // The download stops as soon as it passes the catalog size; with no catalog size
                // the lifted comparison is false and nothing is cut off here.
                if (received > artifact.Size) throw new InvalidDataException($"The {artifact.FileName} download is longer than the catalog says.");
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                // Progress is reported at most every 250 ms so a fast download does not flood
                // subscribers with changes.
                if (time.GetElapsedTime(reported) >= TimeSpan.FromMilliseconds(250))
                {
                    reported = time.GetTimestamp();
                    Progress(key, new DriverInstallProgress(DriverInstallPhase.Downloading, received, artifact.Size ?? 0));
                }
            }
        }
        Progress(key, new DriverInstallProgress(DriverInstallPhase.Verifying, 0, 0));
        await using (var check = File.OpenRead(archive))
        {
            // The digest is lowercase hex and is compared exactly, so the catalog's value must
            // also be lowercase hex.
            var digest = Convert.ToHexStringLower(await SHA256.HashDataAsync(check, cancellationToken).ConfigureAwait(false));
            if (check.Length != artifact.Size || digest != artifact.Sha256)
                throw new InvalidDataException($"The {artifact.FileName} download does not match the catalog's size and SHA-256.");
        }
        Progress(key, new DriverInstallProgress(DriverInstallPhase.Extracting, 0, 0));
        var unpacked = Path.Combine(staging, "driver");
        Directory.CreateDirectory(unpacked);
        await DriverArchive.ExtractAsync(archive, entry, unpacked, cancellationToken).ConfigureAwait(false);
        // The install record is written inside the unpacked folder before the move, so only a
        // fully installed folder outside staging carries one for InitializeAsync to find.
        await File.WriteAllBytesAsync(Path.Combine(unpacked, DriverCatalogFile.InstallRecordName), JsonSerializer.SerializeToUtf8Bytes(entry.Key, Json), cancellationToken).ConfigureAwait(false);
        Progress(key, new DriverInstallProgress(DriverInstallPhase.Promoting, 0, 0));
        // The folder name joins the version with the first 16 characters of the key's digest, so
        // version 1.2.0 with a digest starting 0123456789abcdef lands in 1.2.0-0123456789abcdef.
        var final = Path.Combine(root, Rid, artifact.DriverId, artifact.Variant, $"{artifact.Version}-{entry.Key.Sha256[..16]}");
        // Any old folder at that path is deleted first because Directory.Move fails when the
        // destination exists.
        DeleteQuietly(final);
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        Directory.Move(unpacked, final);
        return final;
    }

    private void Progress((string DriverId, string Variant) key, DriverInstallProgress progress)
    {
        lock (gate)
        {
            // Progress is dropped once the install has left the installing map.
            if (installing.TryGetValue(key, out var running)) installing[key] = (progress, running.Cancel);
        }
        changes.Send();
    }

    /// <summary>
    /// Null when no generation is active or the active one has been retired.
    /// </summary>
    private DriverPackageCatalog? ActiveCatalog() =>
        active is { } owner && packages.TryGetValue(owner, out var registered) ? registered.Catalog : null;

    private DriverStoreView View()
    {
        var catalog = ActiveCatalog();
        var rows = Rows();
        // The notice appears only when a catalog is active and no supported row offers any backend
        // other than "cpu".
        string? noAccelerated = catalog is not null && !rows.Any(row => row.Support.Supported && row.Backends.Any(backend => backend != "cpu"))
            ? "No driver in the catalog can use this system's graphics hardware; models run on the CPU."
            : null;
        return new DriverStoreView(catalog?.Catalog.Identity, catalogProblem, rows, [.. installed.Keys], pendingOffer,
            [.. loads.Values.OrderBy(report => report.ConnectionId, StringComparer.Ordinal)], noAccelerated);
    }

    private List<DriverVariantRow> Rows()
    {
        var rows = new List<DriverVariantRow>();
        foreach (var entry in ActiveCatalog()?.Entries ?? [])
        {
            var artifact = entry.Artifact;
            var key = (artifact.DriverId, artifact.Variant);
            // Another installed key of the same driver and variant, such as an older version,
            // marks the row as updatable.
            var other = installed.Keys.FirstOrDefault(item => item.DriverId == artifact.DriverId && item.Variant == artifact.Variant && item != entry.Key);
            var progress = installing.TryGetValue(key, out var running) ? running.Progress : null;
            var failure = failures.GetValueOrDefault(key);
            // States are checked in order, so bundled beats installing, installing beats removing,
            // and an installed older version shows UpdateAvailable even after a failed attempt.
            var state = artifact.Bundled ? DriverVariantState.Bundled
                : progress is not null ? DriverVariantState.Installing
                : removing.Contains(entry.Key) ? DriverVariantState.Removing
                : installed.ContainsKey(entry.Key) ? DriverVariantState.Installed
                : other is not null ? DriverVariantState.UpdateAvailable
                : failure is not null ? DriverVariantState.Failed
                : DriverVariantState.NotInstalled;
            // The last column shows the install folder when one exists and the artifact's note
            // otherwise.
            var installedKey = installed.ContainsKey(entry.Key) ? entry.Key : other;
            rows.Add(new DriverVariantRow(artifact.DriverId, artifact.Variant, artifact.Version, artifact.Bundled, entry.Backends,
                artifact.Size, state, prerequisites.Check(entry.Backends), progress, installedKey, failure,
                installedKey is not null && installed.TryGetValue(installedKey, out var where) ? where : artifact.Note));
        }
        return rows;
    }

    private static void DeleteQuietly(string directory)
    {
        try
        {
            // A missing folder is a no-op; IO and access errors are logged and not thrown, so
            // cleanup never fails the calling operation.
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(error, "The driver folder {Directory} could not be deleted", directory);
        }
    }
}
