using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Engines;

namespace Taldenix.Agent.Host.Core.Drivers;

/// <summary>The driver-catalog package file: the catalog a driver-family package ships in its <c>drivers</c>
/// directory.</summary>
/// <remarks><para>
/// Format 1, one JSON file at <see cref="PackagePath"/>. It names the TensorSharp build and the RID it serves, and
/// holds one artifact per driver and variant. Each artifact is either a downloadable archive or a directory bundled
/// in the package, and lists its measured files, its links, its backends and its native entry facts.
/// </para></remarks>
public static class DriverCatalogFile
{
    /// <summary>The driver-catalog file's path inside a package directory.</summary>
    public const string PackagePath = "drivers/catalog.json";

    /// <summary>The schema of a release's driver catalog, which <see cref="FromRelease"/> converts.</summary>
    /// <remarks>Its members: <c>schema</c>, always this value; <c>component</c>, the driver family's name ending in
    /// <c>-drivers</c>; <c>version</c>, the driver version; <c>tensorSharp</c>.<c>version</c>, the TensorSharp build;
    /// and <c>artifacts</c>. Each artifact has its <c>rid</c>, <c>variant</c>, <c>asset</c> (<c>name</c>,
    /// <c>size</c> and <c>sha256</c>), <c>files</c> and <c>notices</c> (each a <c>path</c> with either a
    /// <c>size</c> and <c>sha256</c> or a <c>link</c>), <c>backends</c> and <c>entryLibrary</c>. It may also
    /// carry a <c>preload</c> list and a <c>note</c>.</remarks>
    public const string ReleaseSchema = "taldenix.ggml-drivers.catalog/1";

    /// <summary>The file name reserved for a downloaded driver artifact's install record; no downloadable
    /// artifact may list a file by this name.</summary>
    internal const string InstallRecordName = ".driver-install.json";

    /// <summary>Every identifier's length bound.</summary>
    private const int MaximumIdentifierLength = 64;

    /// <summary>A catalog note's length bound.</summary>
    private const int MaximumNoteLength = 200;

    /// <summary>
    /// Unknown members are refused, and a null or missing value for a non-nullable member fails as
    /// a JsonException. Null optional members are left out when writing, so a downloadable artifact
    /// is written with no bundled fields and the reverse.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    /// <summary>Reads the catalog from a package directory.</summary>
    /// <returns>The package's own catalog.</returns>
    /// <exception cref="InvalidDataException"><paramref name="packageDirectory"/> has no catalog, or it is not one:
    /// a driver-family package that ships none is not a driver-family package.</exception>
    public static async Task<DriverPackageCatalog> ReadAsync(string packageDirectory,
        string packageId, string packageVersion, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(packageDirectory);

        var path = Path.Combine(packageDirectory, PackagePath);
        // A missing catalog is reported as InvalidDataException rather than a file-not-found
        // error. A package without one is not a driver-family package.
        if (!RegularFile.Is(path))
        {
            throw new InvalidDataException("The package has no " + PackagePath + ".");
        }

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 16 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        return await ParseAsync(stream, packageId, packageVersion, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Parses a catalog document for the named package.</summary>
    public static async Task<DriverPackageCatalog> ParseAsync(Stream content,
        string packageId, string packageVersion, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentException.ThrowIfNullOrEmpty(packageId);
        ArgumentException.ThrowIfNullOrEmpty(packageVersion);

        try
        {
            // Repeated property names are refused. With them, a later value could silently replace
            // an earlier checked one.
            using var document = await JsonDocument.ParseAsync(content,
                new JsonDocumentOptions { AllowDuplicateProperties = false }, cancellationToken)
                .ConfigureAwait(false);

            return Parse(document.RootElement, packageId, packageVersion);
        }
        catch (JsonException exception)
        {
            // Shape failures from deserialization also surface here as JsonException. Callers see
            // only InvalidDataException for bad content.
            throw new InvalidDataException("The driver catalog is not valid format-1 JSON.", exception);
        }
    }

    private static DriverPackageCatalog Parse(JsonElement root, string packageId, string packageVersion)
    {
        // A document that is the JSON literal null deserializes to null.
        var document = JsonSerializer.Deserialize<CatalogDocument>(root, Options)
                       ?? throw new InvalidDataException("The driver catalog is empty.");

        if (document.Format != 1)
        {
            throw new InvalidDataException("The driver catalog format must be 1.");
        }
        RequireIdentifier(document.Rid, "rid");
        RequireIdentifier(document.TensorSharpBuild, "tensorSharpBuild");

        var identity = new DriverCatalogIdentity(packageId, packageVersion, document.TensorSharpBuild, document.Rid);
        var entries = new List<DriverCatalogEntry>();
        var keys = new HashSet<(string DriverId, string Variant)>();
        foreach (var artifact in document.Artifacts)
        {
            var entry = ToEntry(artifact, document.Rid);
            // Duplicates are keyed on driver and variant only. Two versions of the same driver and
            // variant in one catalog are refused.
            if (!keys.Add((entry.Artifact.DriverId, entry.Artifact.Variant)))
            {
                throw new InvalidDataException($"The driver catalog lists {entry.Artifact.DriverId} "
                    + $"{entry.Artifact.Variant} twice.");
            }
            entries.Add(entry);
        }

        return new DriverPackageCatalog(
            new DriverCatalog(identity, [.. entries.Select(entry => entry.Artifact)]),
            entries.AsReadOnly());
    }

    /// <summary>Turns the rows of a release's <c>taldenix.ggml-drivers.catalog/1</c> document that answer
    /// <paramref name="rid"/> into a format 1 catalog.</summary>
    /// <remarks><para>
    /// Each matching row becomes a downloadable artifact named after its release asset, with the asset's size and
    /// SHA-256, its files, notices and links, its backends, its entry library, its preload list and its note.
    /// </para><para>
    /// The <paramref name="bundled"/> artifacts are added as bundled ones, and a row for the same driver and variant
    /// as one of them is skipped. The resulting document is parsed once more before it is returned, so it satisfies
    /// the same rules as a package's own catalog.
    /// </para></remarks>
    /// <returns>The format 1 catalog's UTF-8 bytes.</returns>
    /// <exception cref="InvalidDataException"><paramref name="releaseCatalog"/> is not a release document, or it
    /// describes no valid catalog.</exception>
    public static byte[] FromRelease(JsonElement releaseCatalog, string rid,
        IEnumerable<DriverArtifact> bundled)
    {
        ArgumentNullException.ThrowIfNull(bundled);
        RequireIdentifier(rid, nameof(rid));
        try
        {
            return Convert(releaseCatalog, rid, bundled);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException(
                "The release catalog does not describe a valid driver catalog.", exception);
        }
    }

    /// <summary>Does the real work of <see cref="FromRelease"/>, which turns its JSON, operation and format
    /// failures into an <see cref="InvalidDataException"/>.</summary>
    private static byte[] Convert(JsonElement releaseCatalog, string rid,
        IEnumerable<DriverArtifact> bundled)
    {
        if (Text(releaseCatalog, "schema") != ReleaseSchema)
        {
            throw new InvalidDataException("The release catalog schema must be " + ReleaseSchema + ".");
        }
        var family = Text(releaseCatalog, "component");
        // The suffix comparison is ordinal and case-sensitive, so "-Drivers" does not count.
        if (!family.EndsWith("-drivers", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The release catalog component must name a driver family.");
        }
        // For example, "llama-drivers" gives "llama". Every downloadable artifact built below uses
        // this as its DriverId.
        var component = family[..^"-drivers".Length];
        var version = Text(releaseCatalog, "version");
        var build = Text(Member(releaseCatalog, "tensorSharp"), "version");

        // A bundled artifact wins over the release's row for the same driver and variant.
        var overrides = bundled.ToArray();
        var overridden = new HashSet<(string DriverId, string Variant)>();
        foreach (var artifact in overrides)
        {
            overridden.Add((artifact.DriverId, artifact.Variant));
        }

        var artifacts = new List<ArtifactDocument>();
        // Rows for other RIDs are skipped, so a release catalog with no row for this RID yields
        // only the bundled artifacts. It still has to pass Parse.
        foreach (var artifact in Member(releaseCatalog, "artifacts").EnumerateArray())
        {
            if (Text(artifact, "rid") != rid)
            {
                continue;
            }
            // Release rows carry no driver id. The family name stands in as the driver id, so a
            // bundled artifact overrides a row only when its DriverId equals the component:
            // "llama-drivers" overrides only on driver id "llama" with the same variant.
            if (overridden.Contains((component, Text(artifact, "variant"))))
            {
                continue;
            }
            var asset = Member(artifact, "asset");
            var downloaded = new List<FileDocument>();
            var links = new List<LinkDocument>();
            foreach (var file in Member(artifact, "files").EnumerateArray()
                         .Concat(Member(artifact, "notices").EnumerateArray()))
            {
                // The presence of "link" alone makes the entry a link; its size and hash, if any,
                // are ignored. Notices are merged into the same lists as files.
                if (file.TryGetProperty("link", out var target))
                {
                    links.Add(new LinkDocument(Text(file, "path"),
                        target.GetString() ?? throw new InvalidDataException("A link needs a target.")));
                    continue;
                }
                // Release rows carry no executable bit, so downloaded files are always listed as
                // not executable. Bundled files keep the bit they were measured with.
                downloaded.Add(new FileDocument(Text(file, "path"),
                    Member(file, "size").GetInt64(), Text(file, "sha256"), Executable: false));
            }
            artifacts.Add(new ArtifactDocument(component, Text(artifact, "variant"), version,
                Bundled: false, downloaded)
            {
                FileName = Text(asset, "name"),
                Size = Member(asset, "size").GetInt64(),
                Sha256 = Text(asset, "sha256"),
                Backends = [.. Member(artifact, "backends").EnumerateArray()
                    .Select(backend => backend.GetString()
                        ?? throw new InvalidDataException("A backend must be a string."))],
                Links = links.Count == 0 ? null : links,
                EntryLibrary = Text(artifact, "entryLibrary"),
                Preload = artifact.TryGetProperty("preload", out var preload)
                    ? [.. preload.EnumerateArray().Select(
                        item => item.GetString() ?? throw new InvalidDataException("A preload entry must be a string."))]
                    : [],
                Note = artifact.TryGetProperty("note", out var note)
                    ? note.GetString() ?? throw new InvalidDataException("The release catalog note must be a string.")
                    : null,
            });
        }

        // Bundled artifacts are appended after the release rows. The order in the emitted document
        // follows that.
        foreach (var artifact in overrides)
        {
            artifacts.Add(new ArtifactDocument(artifact.DriverId, artifact.Variant, artifact.Version,
                Bundled: true,
                [.. artifact.Files.Select(file =>
                    new FileDocument(file.Path, file.Size, file.Sha256, file.Executable))])
            {
                BundledDirectory = artifact.BundledDirectory,
                EntryLibrary = artifact.Native.EntryLibrary,
                Preload = artifact.Native.Preload,
                Note = artifact.Note,
            });
        }

        // Serialize, then Parse, as one document: the emitted file honours the contract the package's
        // own program holds it to.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            new CatalogDocument(1, build, rid, artifacts), Options);
        using var document = JsonDocument.Parse(bytes);
        // The package id and version here only fill the identity of a catalog that is thrown away.
        // The call exists for its checks, and the bytes returned are the ones it just accepted.
        Parse(document.RootElement, "check", "0");
        return bytes;
    }

    /// <summary>Measures a bundled driver directory inside a package: each of its files' path, size, SHA-256 and
    /// executable bit. The directory must hold only regular files and directories, and no links.</summary>
    public static async Task<DriverArtifact> MeasureBundledAsync(string packageDirectory,
        string bundledDirectory, string driverId, string variant, string version,
        DriverNativeIdentity native, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(native);

        // The bundled directory is normalized before use, and the relative form is what the
        // returned artifact records.
        var relative = PluginPackagePath.Normalize(bundledDirectory);
        // Measured paths are made relative to this root, so it must be the same full path the
        // enumeration starts from.
        var root = Path.Combine(Path.GetFullPath(packageDirectory), relative);

        var files = new List<DriverFile>();
        // Entries are sorted ordinally so the file list, and the fingerprint built from it, do not
        // depend on the enumeration order of the file system.
        foreach (var path in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories)
                     .Order(StringComparer.Ordinal))
        {
            var entry = File.GetAttributes(path).HasFlag(FileAttributes.Directory)
                ? (FileSystemInfo)new DirectoryInfo(path)
                : new FileInfo(path);
            // The link check comes before the directory skip, so a directory that is itself a link
            // is refused rather than passed over.
            if (entry.LinkTarget is not null)
            {
                throw new InvalidDataException("A bundled driver directory must not hold links: " + path + ".");
            }
            if (entry is DirectoryInfo)
            {
                continue;
            }
            if (!RegularFile.Is(path))
            {
                throw new InvalidDataException("A bundled driver file must be a regular file: " + path + ".");
            }
            files.Add(await MeasureAsync(root, path, cancellationToken).ConfigureAwait(false));
        }

        return new DriverArtifact(driverId, variant, version,
            Bundled: true, relative, FileName: null, Size: null, Sha256: null, files.AsReadOnly(), native,
            null);
    }

    /// <summary>
    /// The checked cast throws on a negative size. ToEntry rejects negative sizes before any
    /// fingerprint is taken.
    /// </summary>
    internal static string Fingerprint(IEnumerable<DriverFile> files) => PluginPackageFingerprint.Compute(
        files.Select(file => new PluginPackageFileDigest(file.Path, checked((ulong)file.Size),
            [.. System.Convert.FromHexString(file.Sha256)])));

    /// <summary>Streams one artifact file, hashing it and reading its executable bit.</summary>
    internal static async Task<DriverFile> MeasureAsync(string root, string path,
        CancellationToken cancellationToken)
    {
        // Paths are stored with '/' on every platform, matching the form the catalog and
        // NormalizePath use.
        var relative = Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var digest = await PluginPackageFingerprint.ReadFileAsync(relative, stream, cancellationToken)
            .ConfigureAwait(false);
        // Where no Unix mode can be read, the file is recorded as not executable.
        var mode = FileModes.Current.Read(path);
        return new DriverFile(digest.RelativePath, checked((long)digest.Length),
            System.Convert.ToHexStringLower(digest.Sha256.AsSpan()),
            mode is { } value && (value & UnixFileMode.UserExecute) != 0);
    }

    /// <summary>
    /// Only lowercase ASCII letters, digits, '_', '-' and '.' pass, 1 to 64 of them. Uppercase is
    /// refused, not folded.
    /// </summary>
    internal static bool IsIdentifier(string value) =>
        value is not null
        && value.Length is > 0 and <= MaximumIdentifierLength
        && value.All(character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character)
            || character is '_' or '-' or '.');

    private static DriverCatalogEntry ToEntry(ArtifactDocument artifact, string rid)
    {
        RequireIdentifier(artifact.DriverId, "driverId");
        RequireIdentifier(artifact.Variant, "variant");
        RequireIdentifier(artifact.Version, "version");
        var name = $"{artifact.DriverId} {artifact.Variant} {artifact.Version}";
        // An artifact with no files is refused, for bundled and downloadable artifacts alike.
        if (artifact.Files.Count == 0)
        {
            throw new InvalidDataException(name + " lists no files.");
        }

        var files = new List<DriverFile>();
        foreach (var file in artifact.Files)
        {
            if (file.Size < 0)
            {
                throw new InvalidDataException(name + " lists a negative file size.");
            }
            // Each hash must satisfy PluginPackageFingerprint.IsValid, the same rule Fingerprint
            // relies on when it decodes the hex.
            if (!PluginPackageFingerprint.IsValid(file.Sha256))
            {
                throw new InvalidDataException(name + " lists a file without a lowercase SHA-256.");
            }
            files.Add(new DriverFile(NormalizePath(file.Path, name), file.Size, file.Sha256, file.Executable));
        }

        var links = (artifact.Links ?? []).Select(link =>
            new DriverLink(NormalizePath(link.Path, name), link.Target)).ToList();
        try
        {
            // File and link paths are checked together, so a link may not share a path with a file
            // or another link. NormalizeFiles reports that as an ArgumentException.
            PluginPackagePath.NormalizeFiles(files.Select(file => file.Path).Concat(links.Select(link => link.Path)));
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(name + " lists colliding paths.", exception);
        }

        // Only file paths go in this set. A link must resolve to a real file, never to another
        // link, and the entry library and preload checks see files only.
        var paths = new HashSet<string>(files.Select(file => file.Path), StringComparer.Ordinal);
        foreach (var link in links)
        {
            // A null result means the target could not be resolved within the artifact. That is
            // treated the same as naming no listed file.
            var target = DriverArchive.ResolveLink(link.Path, link.Target);
            if (target is null || !paths.Contains(target))
            {
                throw new InvalidDataException(name + " lists a link that does not resolve to one of its "
                    + "files: " + link.Path + ".");
            }
        }

        // A missing backends list counts as empty. Each backend follows the identifier rule and
        // may appear once, compared ordinally.
        var backends = (artifact.Backends ?? []).ToList();
        if (backends.Any(backend => !IsIdentifier(backend))
            || backends.Distinct(StringComparer.Ordinal).Count() != backends.Count)
        {
            throw new InvalidDataException(name + " lists an invalid or repeated backend.");
        }

        var native = ToNative(artifact, paths, name);
        // A note, when present, is a single line of 1 to 200 characters. An empty note is refused
        // rather than treated as absent.
        if (artifact.Note is { } noteText
            && (noteText.Length is 0 or > MaximumNoteLength || noteText.AsSpan().IndexOfAny('\r', '\n') >= 0))
        {
            throw new InvalidDataException($"{name} has a note that is not one line of 1 to "
                + MaximumNoteLength + " characters.");
        }

        DriverArtifact driverArtifact;
        string installDigest;
        if (artifact.Bundled)
        {
            // A bundled artifact may list no links. Its directory is measured from disk, and the
            // measurement refuses links.
            if (artifact.BundledDirectory is null || artifact.FileName is not null || artifact.Size is not null
                || artifact.Sha256 is not null || links.Count > 0)
            {
                throw new InvalidDataException(name + " is bundled, so it names only a bundled directory "
                    + "and its files.");
            }
            driverArtifact = new DriverArtifact(artifact.DriverId, artifact.Variant, artifact.Version,
                Bundled: true, NormalizePath(artifact.BundledDirectory, name),
                FileName: null, Size: null, Sha256: null, files.AsReadOnly(), native, artifact.Note);
            // The fingerprint covers path, size and hash of every file, in the order listed. A
            // bundled directory whose contents change therefore gets a different install key.
            installDigest = Fingerprint(files);
        }
        else
        {
            // "is not > 0" rejects both a missing size and a size of zero.
            if (artifact.BundledDirectory is not null || artifact.FileName is null
                || artifact.Size is not > 0 || !PluginPackageFingerprint.IsValid(artifact.Sha256))
            {
                throw new InvalidDataException(name + " is downloadable, so it names an archive file name, "
                    + "size and SHA-256.");
            }
            // The allowed characters exclude '/' and '\', so the archive name cannot carry a
            // directory part.
            if (DriverArchive.FormatOf(artifact.FileName) is null
                || !artifact.FileName.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'))
            {
                throw new InvalidDataException(name + " names an archive that is not a .tar.gz or .zip file name.");
            }
            // The comparison ignores case, so ".Driver-Install.json" is also refused. On a
            // case-insensitive file system it would land on the install record.
            if (files.Any(file => file.Path.Equals(InstallRecordName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException(name + " lists the store's reserved install record name.");
            }
            driverArtifact = new DriverArtifact(artifact.DriverId, artifact.Variant, artifact.Version, Bundled: false,
                BundledDirectory: null, artifact.FileName, artifact.Size, artifact.Sha256, files.AsReadOnly(),
                native, artifact.Note);
            // A downloadable artifact's install key is the archive's SHA-256, and a bundled one's
            // is the fingerprint of its file list. In either case, changing any shipped byte gives
            // a new key.
            installDigest = artifact.Sha256!;
        }
        var installKey = new DriverInstallKey(rid, artifact.DriverId, artifact.Variant, artifact.Version,
            installDigest);
        return new DriverCatalogEntry(driverArtifact, backends.AsReadOnly(), links.AsReadOnly(), installKey);
    }

    /// <summary>The artifact's native entry facts: its entry library and its preload list, each one of its
    /// top-level files.</summary>
    private static DriverNativeIdentity ToNative(ArtifactDocument artifact, HashSet<string> files, string name)
    {
        // The entry library is required even though the member is nullable in the document shape.
        if (artifact.EntryLibrary is null)
        {
            throw new InvalidDataException(name + " names no entry library.");
        }
        if (!IsTopLevel(artifact.EntryLibrary, files))
        {
            throw new InvalidDataException(name + " names an entry library that is not one of its top-level files.");
        }
        var preload = (artifact.Preload ?? []).ToList();
        // A preload entry may not repeat the entry library. Each must be a listed top-level file
        // and appear once.
        if (preload.Any(path => path == artifact.EntryLibrary || !IsTopLevel(path, files))
            || preload.Distinct(StringComparer.Ordinal).Count() != preload.Count)
        {
            throw new InvalidDataException(name + " names a preload file that is not one of its top-level files, "
                + "is the entry library or is named twice.");
        }
        return new DriverNativeIdentity(artifact.EntryLibrary, preload.AsReadOnly());
    }

    /// <summary>A library file sits at the archive's top level: no directory to find it by.</summary>
    private static bool IsTopLevel(string path, HashSet<string> files) =>
        !path.Contains('/', StringComparison.Ordinal) && files.Contains(path);

    private static string NormalizePath(string path, string name)
    {
        try
        {
            var normal = PluginPackagePath.Normalize(path);
            // A path that normalizes differently is rejected rather than rewritten. Every path
            // kept is then its own normal form, and the ordinal path set and link checks compare
            // like with like.
            if (normal != path)
            {
                throw new InvalidDataException(name + " lists a path that is not in normal form: " + path + ".");
            }
            return normal;
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(
                name + " lists an unsafe path: " + path + ".", exception);
        }
    }

    private static void RequireIdentifier(string value, string member)
    {
        if (!IsIdentifier(value))
        {
            throw new InvalidDataException("The driver catalog " + member + " must be 1 to 64 lowercase letters, "
                + "digits, '.', '-' or '_'.");
        }
    }

    /// <summary>The named member of a release document.</summary>
    /// <exception cref="InvalidDataException"><paramref name="element"/> is no object, or has no such member.</exception>
    private static JsonElement Member(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(name, out var value))
        {
            throw new InvalidDataException("The release catalog has no " + name + ".");
        }
        return value;
    }

    /// <summary>The named member of a release document, as text.</summary>
    /// <exception cref="InvalidDataException"><paramref name="element"/> is no object, or its member is not text.</exception>
    private static string Text(JsonElement element, string name) =>
        Member(element, name).GetString()
        ?? throw new InvalidDataException("The release catalog " + name + " must be a string.");

    private sealed record CatalogDocument(int Format, string TensorSharpBuild, string Rid,
        IReadOnlyList<ArtifactDocument> Artifacts);

    private sealed record ArtifactDocument(string DriverId, string Variant, string Version,
        bool Bundled, IReadOnlyList<FileDocument> Files)
    {
        public string? BundledDirectory { get; init; }

        public string? FileName { get; init; }

        public long? Size { get; init; }

        public string? Sha256 { get; init; }

        public IReadOnlyList<string>? Backends { get; init; }

        public IReadOnlyList<LinkDocument>? Links { get; init; }

        /// <summary>The entry library's path, one of the artifact's top-level files.</summary>
        public string? EntryLibrary { get; init; }

        /// <summary>The libraries to load before the entry library, each one of the artifact's top-level
        /// files.</summary>
        public IReadOnlyList<string>? Preload { get; init; }

        /// <summary>A one-line note about the artifact.</summary>
        public string? Note { get; init; }
    }

    private sealed record FileDocument(string Path, long Size, string Sha256, bool Executable);

    private sealed record LinkDocument(string Path, string Target);
}
