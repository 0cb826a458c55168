/*
 * Inventories plugin package folders on the local disk, discovers candidates under an installation
 * root, imports a folder or ZIP archive into that root, and removes or recovers installed
 * packages. Inspect walks a folder, classifying each path through IsPackageDirectory, and its
 * sorted inventory feeds ReadCandidateAsync, preflight and the directory import branch.
 * DiscoverAsync lists only immediate subfolders holding plugin.json and turns each into a
 * candidate, collecting per-folder failures as problems instead of throwing. ImportAsync checks
 * the source, copies it into a randomly named staging folder under the install root while skipping
 * host-supplied assemblies, moves the copy into an id-version folder and then deletes the staging
 * folder. RemoveSourceAsync and DiscoverHostRestorePackagesAsync reuse AbsolutePath, the link
 * checks and ReadCandidateAsync to delete one writable package or to recover a bundled one.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.IO.Enumeration;
using System.Reflection;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Extensions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

/// <summary>Adapts pure package-layout decisions to the local filesystem.</summary>
public sealed class PluginPackageRuntime : IPluginPackageRuntime
{
    /// <summary>
    /// Collaborators fixed at construction: metadata classifies paths for IsPackageDirectory and
    /// reports whether loaded files can be replaced, nativeImages and layoutPlanner feed preflight
    /// and candidate checks, and extensionLibraries yields the library names the host provides to
    /// extensions.
    /// </summary>
    private readonly PluginStartupLayoutPlanner layoutPlanner;
    private readonly IFileMetadata metadata;
    private readonly INativeImageInspector nativeImages;
    private readonly ExtensionHostLibraries extensionLibraries;

    /// <summary>Creates package runtime services from explicit fixed host facts.</summary>
    public PluginPackageRuntime(PluginStartupLayoutPlanner layoutPlanner, IFileMetadata metadata,
        INativeImageInspector nativeImages, ExtensionHostLibraries extensionLibraries)
    {
        this.layoutPlanner = layoutPlanner;
        this.metadata = metadata;
        this.nativeImages = nativeImages;
        this.extensionLibraries = extensionLibraries;
    }

    /// <inheritdoc />
    public Task<PluginPackageInventory> InspectAsync(string directory,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Inspect(AbsolutePath(directory), cancellationToken), cancellationToken);

    /// <inheritdoc />
    public async Task<PluginRootDiscovery> DiscoverAsync(string installationRoot,
        CancellationToken cancellationToken = default)
    {
        // AbsolutePath runs before the try block, so a blank, relative or filesystem-root path
        // throws ArgumentException to the caller instead of becoming a discovery problem.
        var root = AbsolutePath(installationRoot);
        cancellationToken.ThrowIfCancellationRequested();
        var candidates = new List<PluginDiscoveredCandidate>();
        var problems = new List<PluginDiscoveryProblem>();
        string[] entries;
        try
        {
            RequireDirectory(root);
            // Entries are sorted ordinally so candidates and problems come back in a stable order
            // however the filesystem enumerates them.
            entries = Directory.GetFileSystemEntries(root).Order(StringComparer.Ordinal).ToArray();
        }
        catch (Exception error) when (error is DirectoryNotFoundException or FileNotFoundException)
        {
            // A root that does not exist is reported as empty with no problems, so a missing
            // installation folder is not an error.
            return new(root, ImmutableArray<PluginDiscoveredCandidate>.Empty,
                ImmutableArray<PluginDiscoveryProblem>.Empty);
        }
        catch (Exception error) when (DiscoveryFailure(error))
        {
            // Any other listed failure, including a root that is a link or not a directory,
            // becomes a single root-unavailable problem with no candidates.
            return new(root, ImmutableArray<PluginDiscoveredCandidate>.Empty, [
                PluginPackageProblems.FromException(root, "root-unavailable", error),
            ]);
        }

        foreach (var child in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each child has its own try, so one unreadable or malformed package is recorded as a
            // candidate-unavailable problem and the scan moves on to the next entry.
            try
            {
                // Only real direct subdirectories that visibly opt in are scanned.
                if (!IsPackageDirectory(child) || !Directory.EnumerateFileSystemEntries(child)
                    .Any(path => Path.GetFileName(path) == "plugin.json"))
                {
                    // Plain files return false from IsPackageDirectory and folders without
                    // plugin.json land here with no problem recorded; a link child instead throws
                    // and is recorded by the catch below.
                    continue;
                }
                candidates.Add(await ReadCandidateAsync(child, cancellationToken).ConfigureAwait(false));
            }
            catch (Exception error) when (DiscoveryFailure(error))
            {
                problems.Add(PluginPackageProblems.FromException(child, "candidate-unavailable", error));
            }
        }
        // This last check means a cancellation arriving after the final child still discards the
        // collected result instead of returning it.
        cancellationToken.ThrowIfCancellationRequested();
        return new(root, [.. candidates], [.. problems]);
    }

    /// <summary>
    /// Builds one candidate in order: inventory, root manifest, then layout and requirement checks.
    /// Problems from those checks are attached to the candidate rather than thrown, while a missing
    /// or misplaced plugin.json throws InvalidDataException.
    /// </summary>
    private async Task<PluginDiscoveredCandidate> ReadCandidateAsync(string directory,
        CancellationToken cancellationToken)
    {
        var inventory = await InspectAsync(directory, cancellationToken).ConfigureAwait(false);
        // Inspect rejects names that collide case-insensitively after normalization, so at most
        // one entry can carry the canonical path plugin.json and SingleOrDefault never sees two.
        var entry = inventory.Entries.SingleOrDefault(entry => entry.CanonicalPath == "plugin.json")
            ?? throw new InvalidDataException("plugin.json must be a regular file at the package root.");
        // Matching the canonical form is not enough: the entry must also be spelled exactly
        // plugin.json on disk and be a file, so another spelling that normalizes to it is refused.
        if (entry.IsDirectory || entry.RelativePath != "plugin.json")
        {
            throw new InvalidDataException("plugin.json must be a regular file at the package root.");
        }
        await using var input = OpenRead(directory, entry);
        var manifest = await PluginManifestReader.ReadAsync(input, cancellationToken).ConfigureAwait(false);
        var layout = layoutPlanner.Inspect(manifest, directory);
        var problems = PluginPackageRequirements.Inspect(manifest, inventory).Concat(layout.Problems).ToImmutableArray();
        // The key pairs the manifest id and version with this folder path; ImportAsync and
        // DiscoverHostRestorePackagesAsync compare its id and version.
        return new(new(manifest.Id, manifest.Version, directory), manifest, problems);
    }

    /// <summary>
    /// Exception types treated as an unusable root or package rather than a host fault; anything
    /// else, such as OperationCanceledException, propagates out of discovery.
    /// </summary>
    private static bool DiscoveryFailure(Exception error) => error is IOException or UnauthorizedAccessException
        or InvalidDataException or System.Text.Json.JsonException or ArgumentException or FormatException
        or NotSupportedException;

    /// <inheritdoc />
    public async Task<PluginPreflightInspection> InspectPreflightAsync(string directory,
        ImmutableArray<Assembly> parentAssemblies = default,
        ImmutableArray<PluginAssemblyMetadataSource> prospectiveParents = default,
        CancellationToken cancellationToken = default)
    {
        // Preflight opens files through OpenRead rooted at the inventory's own directory, so each
        // stream it reads comes from the inspected package.
        var inventory = await InspectAsync(directory, cancellationToken).ConfigureAwait(false);
        // Omitted parent lists arrive as default ImmutableArray values, which cannot be
        // enumerated, so they are replaced with empty arrays here.
        return await PluginPackagePreflight.InspectAsync(inventory, layoutPlanner, nativeImages,
            entry => OpenRead(inventory.DirectoryPath, entry),
            parentAssemblies.IsDefault ? ImmutableArray<Assembly>.Empty : parentAssemblies,
            prospectiveParents.IsDefault ? ImmutableArray<PluginAssemblyMetadataSource>.Empty : prospectiveParents,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// CreateNew makes an existing target throw IOException, so copying into staging never
    /// overwrites a file already there.
    /// </summary>
    internal static async Task CopyFileAsync(PluginPackageInventory source, PluginPackageEntry entry, string target,
        CancellationToken cancellationToken)
    {
        await using var input = OpenRead(source.DirectoryPath, entry);
        await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            bufferSize: 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        // Preserve any real executable intent from the source file.
        if (FileModes.Current.Read(Path.Combine(source.DirectoryPath, entry.RelativePath)) is { } mode)
        {
            // The mode is written only when Read returns a value; when it returns null the target
            // keeps the mode it was created with.
            FileModes.Current.Write(target, mode);
        }
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack, checking each folder's kind just before
    /// listing it. Folders get length 0 and a default timestamp, files record size and last write
    /// time, and the result is sorted ordinally by relative path.
    /// </summary>
    private PluginPackageInventory Inspect(string root, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested(); RequireDirectory(root);
        List<PluginPackageEntry> entries = [];
        Stack<string> pending = new(); pending.Push(root);
        // Reject canonical collisions after ignoring case.
        Dictionary<string, string> canonical = new(StringComparer.OrdinalIgnoreCase);
        while (pending.TryPop(out var current))
        {
            cancellationToken.ThrowIfCancellationRequested(); RequireDirectory(current);
            foreach (var path in Directory.EnumerateFileSystemEntries(current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(root, path);
                // A backslash inside one physical name is refused because it would read as a
                // separator once the name is treated as a package path.
                if (Path.GetFileName(path).Contains('\\', StringComparison.Ordinal)) throw new InvalidDataException(
                    $"A physical package name contains a separator alias: {relative}");
                var normalized = PluginPackagePath.Normalize(relative);
                // The dictionary ignores case, so README.md beside readme.md, or any two names
                // with the same normalized key, makes the whole package invalid instead of
                // choosing one.
                if (!canonical.TryAdd(normalized, relative)) throw new InvalidDataException(
                    $"Package names collide: {relative}");
                var directory = IsPackageDirectory(path);
                // Only confirmed folders are pushed for traversal; links never get this far
                // because IsPackageDirectory throws for them.
                if (directory) { entries.Add(new(relative, normalized, true, 0, default)); pending.Push(path); }
                else { FileInfo file = new(path); entries.Add(new(relative, normalized, false, file.Length, file.LastWriteTimeUtc)); }
            }
        }
        // Ordinal sorting places a folder before everything beneath it, since a prefix sorts
        // first; the directory import branch depends on this to create parents before copying
        // their files.
        entries.Sort((left, right) => StringComparer.Ordinal.Compare(left.RelativePath, right.RelativePath));
        PluginPackagePath.NormalizeFiles(entries.Where(entry => !entry.IsDirectory).Select(entry => entry.RelativePath));
        return new(root, [.. entries]);
    }

    /// <summary>
    /// Opens an entry for shared, sequential, asynchronous reading; callers pass the inventory's
    /// directory so the relative path resolves inside the package.
    /// </summary>
    internal static FileStream OpenRead(string root, PluginPackageEntry entry) => new(
        Path.Combine(root, entry.RelativePath), FileMode.Open, FileAccess.Read, FileShare.Read,
        bufferSize: 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);

    // File attributes alone cannot distinguish Windows junctions and links.
    private bool IsPackageDirectory(string path) => metadata.Read(path) switch
    {
        FileKind.SymbolicLink => throw new InvalidDataException(
            $"Plugin packages cannot contain symbolic links: {path}"),
        FileKind.Alias => throw new InvalidDataException($"Plugin packages cannot contain aliases: {path}"),
        FileKind.Directory => true,
        FileKind.Regular => false,
        _ => throw new InvalidDataException(
            $"Plugin packages can contain only regular files and directories: {path}"),
    };

    // Verify the current type before either listing or an operation-specific race can occur.
    private void RequireDirectory(string path) { if (!IsPackageDirectory(path)) throw
        new InvalidDataException($"A package directory was required: {path}"); }

    /// <summary>
    /// Blank or relative input throws, the full path loses any trailing separator, and a bare root
    /// is refused. For example /opt/plugins/ becomes /opt/plugins, while / or C:\ throws because it
    /// equals its own path root.
    /// </summary>
    internal static string AbsolutePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path); if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("Package roots must be absolute host paths.", nameof(path));
        // A host root must name a package root, not become a drive wildcard.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (full == Path.GetPathRoot(full)) throw new ArgumentException(
            "A package root cannot be a filesystem root.", nameof(path));
        return full;
    }

    /// <summary>
    /// True when PathContainment.IsWithin holds in either direction on the ToolPaths.Real forms, so
    /// removal refuses a target inside the bundled root and one that contains it.
    /// </summary>
    private static bool Overlaps(string first, string second)
    {
        var left = ToolPaths.Real(first);
        var right = ToolPaths.Real(second);
        return PathContainment.IsWithin(left, right) || PathContainment.IsWithin(right, left);
    }

    // Confirm that the parent directory has not been replaced by a link.
    internal static void RequireRealParent(string path)
    {
        var parent = Path.GetDirectoryName(path)!;
        // The comparison is ordinal, so any difference between the parent and its ToolPaths.Real
        // form, even case alone, is treated as a replaced parent and throws IOException.
        if (!StringComparer.Ordinal.Equals(ToolPaths.Real(parent), parent))
            throw new IOException($"The parent of {path} was replaced by a link. Cleanup requires attention.");
    }

    // Recheck the immediate parent after normalization, immediately before the mutation.
    internal static void DeleteFolder(string path) { RequireRealParent(path); Directory.Delete(path, recursive: true); }

    /// <inheritdoc />
    public async Task<PluginImportResult> ImportAsync(string installationRoot, string extensionRoot,
        string bundledRoot, string extensionBundledRoot, IReadOnlySet<CandidateKey> loaded,
        PluginImportRequest request, CancellationToken cancellationToken = default)
    {
        // The host supplies live process identity; serialized requests never supply it.
        ArgumentNullException.ThrowIfNull(loaded);
        // These checks, AbsolutePath and the source classification all run before the try block
        // below, so their exceptions reach the caller directly instead of becoming an
        // import-invalid result.
        ArgumentNullException.ThrowIfNull(request);
        var root = AbsolutePath(installationRoot); var sourcePath = AbsolutePath(request.SourcePath);
        // sourceIsDirectory picks the folder branch or the ZIP branch; a link source throws here.
        cancellationToken.ThrowIfCancellationRequested(); var sourceIsDirectory = IsPackageDirectory(sourcePath);
        // Assigned inside Prepare once staging exists, and read after the try so cleanup runs
        // whether the import succeeded or failed.
        string? temporary = null;
        // Shared by both source kinds: it takes the parsed manifest and a copy callback that fills
        // the staging package folder, passing it a predicate that reports and records files to
        // leave out.
        async Task<PluginImportResult> Prepare(PluginManifest manifest, Func<string, Func<string, bool>, Task> copy)
        {
            // Extensions are checked against and installed under the extension roots; every other
            // kind uses bundledRoot and the installation root.
            var bundled = manifest.Kind == FeatureKind.Extension;
            // Read the complete root before claiming a destination.
            var discovery = await DiscoverAsync(bundled ? extensionBundledRoot : bundledRoot,
                cancellationToken).ConfigureAwait(false);
            // A bundled package with the same id and version blocks the import; it is returned as
            // a problem result before any folder is created.
            if (discovery.Candidates.Any(candidate => candidate.Key.PluginId == manifest.Id &&
                candidate.Key.Version == manifest.Version))
                return new PluginImportResult(null, null, [], [new PluginDiscoveryProblem(request.SourcePath,
                    "import-bundled-version", $"{manifest.Name} {manifest.Version} is bundled with the application and cannot be replaced.")]);

            var installRoot = bundled ? AbsolutePath(extensionRoot) : root;
            // The folder name is id-version, so id sample with version 1.2.0 gives sample-1.2.0;
            // different versions install side by side and the same version replaces in place.
            var folderName = $"{manifest.Id}-{manifest.Version}";
            var destination = Path.Combine(installRoot, folderName);
            // The running check is skipped only when the request asks to replace loaded files and
            // metadata reports that loaded files can be replaced; otherwise a running package at
            // this exact destination is refused, with wording chosen by ReplaceLoaded.
            if (!request.ReplaceLoaded || !metadata.CanReplaceLoadedFiles)
            {
                var key = new CandidateKey(manifest.Id, manifest.Version, destination);
                if (loaded.Contains(key))
                    return new PluginImportResult(null, null, [], [new PluginDiscoveryProblem(request.SourcePath,
                        "import-running-version", request.ReplaceLoaded
                            ? $"{manifest.Name} {manifest.Version} is running. On Windows a running plugin cannot be replaced; import a different version to switch to it."
                            : $"{manifest.Name} {manifest.Version} is running. Raise its version to install it.")]);
            }

            Directory.CreateDirectory(installRoot);
            // The skip rule is built before staging is created, so a failure reading host
            // libraries leaves nothing to clean up.
            var supplied = await SuppliedRuleAsync(manifest, cancellationToken).ConfigureAwait(false);
            var realInstallRoot = ToolPaths.Real(installRoot);
            // Staging sits under the resolved install root with a random name, so both final moves
            // stay inside one parent folder.
            temporary = Path.Combine(realInstallRoot, ".import-" + Guid.NewGuid().ToString("N"));
            var package = Path.Combine(temporary, "package");
            Directory.CreateDirectory(package); List<string> skipped = [];
            // Wraps the supplied rule so each skipped normalized path is recorded; the list is
            // returned sorted in the result.
            bool supplyThenSkip(string path) { if (!supplied(path)) return false; skipped.Add(path); return true; }
            // Cancellation is checked after copying so a cancelled import never moves a partly
            // copied package into place.
            await copy(package, supplyThenSkip).ConfigureAwait(false); cancellationToken.ThrowIfCancellationRequested();
            var installDestination = Path.Combine(realInstallRoot, folderName);
            // An existing install is first moved into staging as replaced so the new package can
            // take its name; that old copy is deleted with the rest of staging during cleanup.
            var previous = Path.Combine(temporary, "replaced"); var moved = false;
            // Use the final no-replace rename; the parent has no link component.
            if (Directory.Exists(installDestination)) { Directory.Move(installDestination, previous); moved = true; }
            // If placing the new folder fails after the old one was moved aside, the old folder is
            // moved back before rethrowing, restoring the previous install.
            try { Directory.Move(package, installDestination); } catch when (moved)
            { Directory.Move(previous, installDestination); throw; }
            // A successful result carries the key, the destination and the sorted skipped paths,
            // with an empty problem list.
            return new PluginImportResult(new(manifest.Id, manifest.Version, destination), destination,
                [.. skipped.Order(StringComparer.Ordinal)], []);
        }

        // result is set by Prepare or by the invalid-input catch; failure holds any other
        // exception until cleanup has run.
        PluginImportResult? result = null; Exception? failure = null;
        try
        {
            if (sourceIsDirectory)
            {
                // A folder source is inventoried with the same rules as discovery, so links,
                // special files and name collisions are rejected before anything is copied.
                var inventory = await InspectAsync(sourcePath, cancellationToken).ConfigureAwait(false);
                var manifest = await ReadManifestAsync(inventory, cancellationToken).ConfigureAwait(false);
                result = await Prepare(manifest, async (package, skipped) =>
                {
                    // Inventory order creates each folder before the files inside it, which
                    // matters because CopyFileAsync does not create parent folders.
                    foreach (var entry in inventory.Entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var destination = Path.Combine(package, entry.RelativePath);
                        if (entry.IsDirectory) Directory.CreateDirectory(destination);
                        else if (!skipped(PluginPackagePath.Normalize(entry.RelativePath)))
                            await CopyFileAsync(inventory, entry, destination, cancellationToken).ConfigureAwait(false);
                    }
                }).ConfigureAwait(false);
            }
            else
            {
                // The file stream owns the archive bytes; leaveOpen keeps ZipArchive from closing
                // it, and the archive is disposed first because its using is declared later.
                await using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                    65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
                using var archive = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
                // The whole archive is validated before the manifest is read or anything is
                // written.
                var entries = ValidateArchive(archive, cancellationToken);
                // Only a non-directory entry whose normalized path is exactly plugin.json counts;
                // ValidateArchive's collision rules allow at most one such entry.
                var manifestEntry = entries.SingleOrDefault(entry => entry.Path == "plugin.json" && !entry.IsDirectory)
                    ?? throw new InvalidDataException("plugin.json must be a regular file at the package root.");
                PluginManifest manifest;
                await using (var content = manifestEntry.Entry.Open())
                    manifest = await PluginManifestReader.ReadAsync(content, cancellationToken).ConfigureAwait(false);
                result = await Prepare(manifest, async (package, skipped) =>
                {
                    foreach (var entry in entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var fileName = Path.Combine(package, entry.Path);
                        if (entry.IsDirectory) Directory.CreateDirectory(fileName);
                        else if (!skipped(entry.Path))
                        {
                            // Archives may list files without entries for their folders, so each
                            // file's parent folder is created before it is written.
                            Directory.CreateDirectory(Path.GetDirectoryName(fileName)!);
                            await using var entryContent = entry.Entry.Open();
                            await using (var output = new FileStream(fileName, FileMode.CreateNew,
                                FileAccess.Write, FileShare.None, 65536,
                                FileOptions.SequentialScan | FileOptions.Asynchronous))
                                await entryContent.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                            // Mode bits from the upper half of ExternalAttributes are masked with
                            // 0x49 so only those bits carry over, and read for everyone plus write
                            // for the owner are always added; an entry without Unix attributes
                            // contributes zero and gets just the fixed permissions.
                            var mode = (UnixFileMode)((entry.Entry.ExternalAttributes >> 16) & 0x49);
                            FileModes.Current.Write(fileName, UnixFileMode.UserRead | UnixFileMode.UserWrite | mode | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
                        }
                    }
                }).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is InvalidDataException or ArgumentException or System.Text.Json.JsonException or FormatException)
        {
            // Malformed packages become an import-invalid problem result, and cleanup still runs
            // afterwards.
            result = new PluginImportResult(null, null, ImmutableArray<string>.Empty,
                [PluginPackageProblems.FromException(sourcePath, "import-invalid", error)]);
        }
        catch (Exception error) { failure = error; }
        // Remove the private staging directory, including any replaced package.
        if (temporary is not null)
            try { DeleteFolder(temporary); }
            catch (DirectoryNotFoundException) { }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
                // A cleanup failure throws even when the import itself succeeded, and includes the
                // earlier failure when there was one, so a leftover staging path is not dropped
                // silently.
                throw new AggregateException($"Import cleanup is still required at {temporary}.",
                    failure is null ? [cleanup] : [failure, cleanup]);
            }
        // ExceptionDispatchInfo rethrows the deferred failure with its original stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
        // result is non-null here because each path that leaves it null either set failure or
        // threw.
        return result!;
    }

    /// <summary>
    /// Returns a predicate over normalized package paths that is true for files the host already
    /// provides and that import should therefore skip.
    /// </summary>
    private async Task<Func<string, bool>> SuppliedRuleAsync(PluginManifest manifest, CancellationToken cancellationToken)
    {
        if (manifest.Kind != FeatureKind.Extension)
        {
            // For non-extensions the manifest's own entry assembly is never skipped, even when the
            // host supplies an assembly of that name.
            var entry = PluginPackagePath.Normalize(manifest.Entry.Assembly);
            return path => IsAssembly(path) && !string.Equals(path, entry, StringComparison.Ordinal) &&
                HostSuppliedAssemblies.Supplies(AssemblyName(path));
        }
        // An extension without extension settings, or one that sets a non-default runtime, keeps
        // every file.
        if (manifest.Extension is null || manifest.Extension.Runtime != default) return _ => false;
        var host = await extensionLibraries.ReadAsync(cancellationToken).ConfigureAwait(false);
        // Only .dll files directly inside lib are dropped: lib/Foo.dll is checked under the name
        // Foo, while lib/net/Foo.dll is kept because a slash follows index 4.
        return path => IsAssembly(path) && path.StartsWith("lib/", StringComparison.Ordinal) &&
            path.IndexOf('/', 4) < 0 && host.Contains(AssemblyName(path));
    }

    /// <summary>
    /// Unlike ReadCandidateAsync, this matches the on-disk spelling plugin.json directly rather
    /// than the canonical path.
    /// </summary>
    private static async Task<PluginManifest> ReadManifestAsync(PluginPackageInventory inventory, CancellationToken cancellationToken)
    {
        var entry = inventory.Entries.SingleOrDefault(entry => entry.RelativePath == "plugin.json" && !entry.IsDirectory)
            ?? throw new InvalidDataException("plugin.json must be a regular file at the package root.");
        await using var input = OpenRead(inventory.DirectoryPath, entry);
        return await PluginManifestReader.ReadAsync(input, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns every archive entry into a normalized path with a directory flag, rejecting
    /// non-regular entries and any two names that collide after normalization, before anything is
    /// extracted.
    /// </summary>
    private static ArchiveFile[] ValidateArchive(ZipArchive archive, CancellationToken cancellationToken)
    {
        List<ArchiveFile> files = [];
        Dictionary<string, (string Original, bool ExplicitDirectory, bool SyntheticDirectory)> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Either slash marks a directory entry; the trailing character is cut before
            // normalization, so lib/ and lib\ both become lib.
            var isDirectory = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
            var path = PluginPackagePath.Normalize(isDirectory ? entry.FullName[..^1] : entry.FullName);
            var type = (entry.ExternalAttributes >> 16) & 0xF000; // Entries without Unix attributes report type 0.
            // The type field must be zero or the value matching the entry's kind, so a name ending
            // in / with type 0x8000 is refused; entries with the 0x400 flag, files with the 0x10
            // flag and directories with non-zero length are also refused.
            if (type != 0 && type != (isDirectory ? 0x4000 : 0x8000) ||
                (entry.ExternalAttributes & 0x400) != 0 || !isDirectory && (entry.ExternalAttributes & 0x10) != 0 ||
                isDirectory && entry.Length != 0)
                throw new InvalidDataException("ZIP entries must be regular files or directories, not links or special files.");
            for (var separator = path.IndexOf('/'); separator >= 0; separator = path.IndexOf('/', separator + 1))
                Register(path[..separator], true, false);
            Register(path, isDirectory, true);
            files.Add(new(entry, path, isDirectory));
        }
        return [.. files];

        // The tuple stores the spelling, whether the name is a directory, and whether an explicit
        // entry already claimed it. A repeat passes only if spelled identically, both are
        // directories, and it is not a second explicit entry: a/b.txt then a/ passes, a second a/
        // throws, A/x after a/y throws, and a file a then a/b throws.
        void Register(string name, bool directory, bool explicitEntry)
        {
            if (!names.TryGetValue(name, out var existing))
            {
                names.Add(name, (name, directory, explicitEntry));
                return;
            }
            if (existing.Original != name || !existing.ExplicitDirectory || !directory || existing.SyntheticDirectory & explicitEntry)
                throw new InvalidDataException("ZIP paths collide after package-name normalization.");
            // The merged record stays a directory and remembers whether any explicit entry has
            // claimed the name.
            names[name] = (name, true, existing.SyntheticDirectory || explicitEntry);
        }
    }

    /// <summary>
    /// Pairs an archive entry with its normalized path and directory flag for the copy loop.
    /// </summary>
    private sealed record ArchiveFile(ZipArchiveEntry Entry, string Path, bool IsDirectory);
    /// <summary>
    /// The .dll suffix is matched without regard to case, so Foo.DLL counts as an assembly.
    /// </summary>
    internal static bool IsAssembly(string path) => path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Takes the text after the last slash and drops the extension, so lib/Foo.Bar.dll gives
    /// Foo.Bar; a path without a slash is used whole because LastIndexOf returns -1.
    /// </summary>
    internal static string AssemblyName(string path) =>
        Path.GetFileNameWithoutExtension(path[(path.LastIndexOf('/') + 1)..]);

    /// <inheritdoc />
    public Task RemoveSourceAsync(string installationRoot, string bundledRoot,
        PluginSourceRemoval request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var root = AbsolutePath(installationRoot); var source = AbsolutePath(request.SourceLocation);
        // bundledRoot is only validated here; it is used below to refuse removal of bundled
        // packages.
        var bundled = AbsolutePath(bundledRoot);
        // The source must already be in AbsolutePath form and sit directly under the root: /r/pkg
        // passes, while /r/pkg/ and /r/a/pkg throw.
        if (source != request.SourceLocation || Path.GetDirectoryName(source) != root)
            throw new ArgumentException("Removal requires one exact immediate package directory in the writable root.", nameof(request));

        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested(); RequireDirectory(root);
            // Match the source's exact NTFS spelling without turning it into a glob pattern.
            if (!Directory.EnumerateFileSystemEntries(root).Contains(source, StringComparer.Ordinal))
            {
                // The source is not listed under its exact spelling but still resolves, so it
                // exists only under another spelling and is refused; a path that does not resolve
                // is treated as already removed.
                if (Directory.Exists(source) || File.Exists(source))
                    throw new ArgumentException("Removal requires the source's exact discovered filesystem spelling.", nameof(request));
                return; // An equal stale directory record is already absent.
            }
            // The delete target is rebuilt from the resolved root and the listed name, and overlap
            // is checked against the resolved bundled root.
            RequireDirectory(source); var destination = Path.Combine(ToolPaths.Real(root), Path.GetFileName(source));
            if (Overlaps(destination, ToolPaths.Real(bundled)))
                throw new InvalidOperationException("Bundled packages cannot be removed from writable package storage.");
            // The parent and the target's kind are rechecked just before deletion, narrowing the
            // window in which either could be swapped for a link.
            RequireRealParent(destination); RequireDirectory(destination);
            cancellationToken.ThrowIfCancellationRequested();
            Directory.Delete(destination, recursive: true);
        }, cancellationToken);
    }

    /// <inheritdoc />
    public Task<RetainedCorePackage> RetainCorePackageAsync(string installationRoot, CandidateKey source,
        CancellationToken cancellationToken = default) => CorePackageRetention.RetainAsync(this, installationRoot,
        source, cancellationToken);

    /// <inheritdoc />
    public async Task<ImmutableArray<PluginDiscoveredCandidate>> DiscoverHostRestorePackagesAsync(string applicationRoot,
        string currentBundledRoot, CandidateKey originalSource, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationRoot); ArgumentException.ThrowIfNullOrWhiteSpace(currentBundledRoot);
        ArgumentNullException.ThrowIfNull(originalSource); var application = AbsolutePath(applicationRoot);
        var currentBundled = AbsolutePath(currentBundledRoot); var restorePoint = HelperHostUpgrade.RestorePoint(application);
        // The acquisition store is a sibling of the application folder: for /opt/app it is
        // /opt/.taldenix-memory-sources/app.
        var acquisitionRoot = Path.Combine(Path.GetDirectoryName(application)!,
            ".taldenix-memory-sources", Path.GetFileName(application));
        ImmutableArray<PluginDiscoveredCandidate>.Builder candidates = ImmutableArray.CreateBuilder<PluginDiscoveredCandidate>();

        // Host-owned staging is relative to the applied host root.
        var relative = Path.GetRelativePath(application, currentBundled);
        // The restore-point lookup runs only when the current bundled root lies strictly inside
        // the application root, so the same relative path can be applied under the restore point.
        if (!Path.IsPathRooted(relative) && !relative.StartsWith("..", StringComparison.Ordinal) && relative != ".")
        {
            // This AbsolutePath call is outside any try, so an invalid source location throws to
            // the caller.
            var bundledName = Path.GetRelativePath(currentBundled, AbsolutePath(originalSource.SourceLocation));
            // The source must be one folder directly under the bundled root: with bundled
            // /opt/app/plugins and source /opt/app/plugins/core-2.0, relative is plugins and
            // bundledName is core-2.0, giving restorePoint/plugins/core-2.0.
            if (!Path.IsPathRooted(bundledName) && !bundledName.StartsWith("..", StringComparison.Ordinal) &&
                bundledName != "." && Path.GetFileName(bundledName) == bundledName)
            {
                var hostPackage = Path.Combine(restorePoint, relative, bundledName);
                if (Directory.Exists(hostPackage))
                {
                    try
                    {
                        // Read failures are swallowed and a package with a different id or version
                        // is ignored, so only an exact match from the restore point is offered.
                        var candidate = await ReadCandidateAsync(hostPackage, cancellationToken).ConfigureAwait(false);
                        if (string.Equals(candidate.Key.PluginId, originalSource.PluginId, StringComparison.Ordinal) &&
                            string.Equals(candidate.Key.Version, originalSource.Version, StringComparison.Ordinal))
                            candidates.Add(candidate);
                    }
                    catch (Exception error) when (DiscoveryFailure(error)) { }
                }
            }
        }

        // The acquisition store is searched second, so a restore-point match comes first in the
        // returned array.
        var memory = await CorePackageRetention.FindVerifiedAcquisitionCandidateAsync(this, acquisitionRoot, originalSource,
            cancellationToken).ConfigureAwait(false);
        if (memory is not null)
        {
            try
            {
                // The verified candidate's folder is read again with the full discovery checks and
                // added only if id and version still match.
                var candidate = await ReadCandidateAsync(memory.Candidate.SourceLocation, cancellationToken).ConfigureAwait(false);
                if (string.Equals(candidate.Key.PluginId, originalSource.PluginId, StringComparison.Ordinal) &&
                    string.Equals(candidate.Key.Version, originalSource.Version, StringComparison.Ordinal))
                    candidates.Add(candidate);
            }
            catch (Exception error) when (DiscoveryFailure(error)) { }
        }
        // The array may be empty, hold one candidate, or hold two when both locations match.
        return candidates.ToImmutable();
    }
}
