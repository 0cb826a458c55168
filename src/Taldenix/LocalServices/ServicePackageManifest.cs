/*
 * Reads a service package manifest from strict JSON, checks its entries, and writes it back as
 * ordered, whitespace-free UTF-8 whose SHA-256 hex is the build digest. Parse, CanonicalBytes and
 * BuildDigest all run Validate, so a manifest that fails the rules never yields a digest.
 * ServicePackagePin ties a package directory and that digest to a lease, and builds launch specs
 * for the entry-point file only while the lease is held.
 */
using System.Security.Cryptography;
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace Taldenix.LocalServices;

/// <summary>Canonical, complete-tree evidence for a platform-owned service executable package.</summary>
public sealed record ServicePackageManifest(
    int Format,
    string EntryPoint,
    string[] Directories,
    ServicePackageFile[] Files)
{
    /// <summary>
    /// Validate rejects every other format value, so a manifest in an unknown format never parses.
    /// </summary>
    public const int CurrentFormat = 1;
    /// <summary>
    /// The same 4 MiB cap bounds both the raw input to Parse and the canonical output.
    /// </summary>
    public const int MaximumManifestBytes = 4 * 1024 * 1024;
    /// <summary>Reserved platform identity file; exact case is rejected to all filesystem aliases.</summary>
    public const string FileName = ".service-package.json";

    // Cache-wide bytes = per-file bytes × concurrent inspections; keep hostile trees ineligible.
    private const int MaximumEntries = 16 * 1024;

    /// <summary>
    /// Duplicate, unknown or missing properties all make deserialization throw. Web defaults give
    /// camelCase names, so "entryPoint" binds to EntryPoint, and names must match case exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        AllowDuplicateProperties = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false,
    };

    /// <summary>Deterministic canonical UTF-8 without insignificant JSON whitespace.</summary>
    public byte[] CanonicalBytes()
    {
        Validate();
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("format", Format);
            writer.WriteString("entryPoint", EntryPoint);
            writer.WriteStartArray("directories");
            // Ordinal sorting makes the bytes and digest the same however the entries were ordered
            // in the input.
            foreach (var directory in Directories.Order(StringComparer.Ordinal)) writer.WriteStringValue(directory);
            writer.WriteEndArray();
            writer.WriteStartArray("files");
            foreach (var file in Files.OrderBy(static file => file.Path, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("path", file.Path);
                writer.WriteNumber("length", file.Length);
                // Validate accepts hex digits in either case, so lowering here gives case variants
                // of one hash the same canonical bytes.
                writer.WriteString("sha256", file.Sha256.ToLowerInvariant());
                writer.WriteBoolean("executable", file.Executable);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The writer is disposed, and so flushed, before this check, so the stream length here is
        // final.
        if (stream.Length > MaximumManifestBytes) throw new InvalidDataException("The service package manifest exceeds its size limit.");
        return stream.ToArray();
    }

    /// <summary>Immutable layout identity over exact canonical content.</summary>
    public string BuildDigest() => Convert.ToHexStringLower(SHA256.HashData(CanonicalBytes()));

    /// <summary>Uses the cross-runtime JSON subset; unknown/lossy fields fail closed.</summary>
    public static ServicePackageManifest Parse(ReadOnlySpan<byte> bytes)
    {
        // Empty input is rejected before deserialization, with the same message as oversized
        // input.
        if (bytes.Length == 0 || bytes.Length > MaximumManifestBytes)
            throw new InvalidDataException("The service package manifest exceeds its size limit.");
        var manifest = JsonSerializer.Deserialize<ServicePackageManifest>(bytes, JsonOptions)
            ?? throw new InvalidDataException("The service package manifest is missing.");
        manifest.Validate();
        return manifest;
    }

    public void Validate()
    {
        // Both lengths fit in uint, so their sum cannot overflow before it is compared with the
        // 16K entry cap.
        if (Format != CurrentFormat || Directories is null || Files is null ||
            (uint)Directories.Length + (uint)Files.Length > MaximumEntries || Files.Length == 0)
            throw new InvalidDataException("The service package manifest format or entry count is invalid.");
        ValidatePath(EntryPoint);
        // Paths are checked for collisions case-insensitively, so "App" and "app/" clash. Parent
        // lookups use the exact-case directory set.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directories = new HashSet<string>(StringComparer.Ordinal);
        foreach (var directory in Directories)
        {
            ValidatePath(directory);
            if (!paths.Add(directory)) throw new InvalidDataException("Service package paths collide.");
            directories.Add(directory);
        }
        foreach (var file in Files)
        {
            if (file is null) throw new InvalidDataException("The manifest has an empty file entry.");
            ValidatePath(file.Path);
            if (!paths.Add(file.Path)) throw new InvalidDataException("Service package paths collide.");
            ValidateDigest(file.Sha256);
            var length = file.Length;
            // Each file may be at most 4 GiB (2^32 bytes), inclusive.
            if (length < 0 || length > 4_294_967_296L)
                throw new InvalidDataException("A service payload file exceeds its size limit.");
        }
        // Every slash-containing path needs its exact parent listed: "bin/tools/a" requires
        // "bin/tools", which in turn requires "bin". Top-level names need no parent.
        foreach (var path in paths)
        {
            var separator = path.LastIndexOf('/');
            if (separator >= 0 && !directories.Contains(path[..separator]))
                throw new InvalidDataException("The manifest omits a parent directory.");
        }
        // The entry point must equal a file path exactly, in ordinal terms, and that file must be
        // marked executable.
        if (!Files.Any(file => file.Path == EntryPoint && file.Executable))
            throw new InvalidDataException("The manifest entry point must name an executable payload file.");
        // With at most 16K files of 4 GiB each, the long sum stays below 2^46, so it cannot
        // overflow before the 16 GiB check.
        if (Files.Sum(static file => file.Length) > 16L * 1024 * 1024 * 1024)
            throw new InvalidDataException("The service payload exceeds its total size limit.");
    }

    internal static void ValidateDigest(string digest)
    {
        // Requires exactly 64 hex characters, in either case.
        if (digest is not { Length: 64 } || !digest.All(Uri.IsHexDigit))
            throw new InvalidDataException("A SHA256 build/file identity is required.");
    }

    internal static void ValidatePath(string path)
    {
        // Rejects non-NFC text, over 512 UTF-8 bytes, a leading slash, backslashes, colons,
        // control characters, and the reserved manifest name in any case. Segments must not be
        // empty (so "a//b" and "a/" fail), "." or "..", or end in a space or dot.
        if (string.IsNullOrWhiteSpace(path) || !path.IsNormalized(NormalizationForm.FormC) ||
            Encoding.UTF8.GetByteCount(path) > 512 || path.StartsWith('/') || path.Contains('\\') || path.Contains(':') ||
            path.Any(char.IsControl) || path.Equals(FileName, StringComparison.OrdinalIgnoreCase) || path.Split('/')
                .Any(static part => part is "" or "." or ".." || part.EndsWith(' ') || part.EndsWith('.')))
            throw new InvalidDataException(
                "Service payload paths must be normalized, unambiguous root-relative names.");
    }
}

public sealed class ServicePackagePin : IDisposable
{
    private readonly IServicePackageLease lease;

    internal ServicePackagePin(string cachePath, string packageDirectory, string buildDigest,
        ServicePackageManifest manifest, IServicePackageLease lease)
    {
        CachePath = cachePath;
        PackageDirectory = packageDirectory;
        BuildDigest = buildDigest;
        // Forward-slash entry-point paths are joined under the package directory.
        ExecutablePath = Path.Combine(packageDirectory, manifest.EntryPoint);
        // Single succeeds for a manifest that passed Validate: paths are unique and one executable
        // file matches the entry point.
        ExecutableSha256 = manifest.Files.Single(file => file.Path == manifest.EntryPoint).Sha256;
        this.lease = lease;
    }

    public string CachePath { get; }
    public string PackageDirectory { get; }
    public string BuildDigest { get; }
    public string ExecutablePath { get; }
    public string ExecutableSha256 { get; }
    public bool IsHeld => lease.IsHeld;
    /// <summary>Package/library consumers borrow this to keep every verified layout file immutable while it reads.</summary>
    internal IServicePackageLease Lease => lease;

    public ServiceLaunchSpec CreateLaunchSpec(
        IReadOnlyList<string> arguments, string userHome, string scratchDirectory, string startupOutputPath)
    {
        // Throws once the lease is released, so a spec is created only while the lease is held.
        ObjectDisposedException.ThrowIf(!IsHeld, this);
        return new ServiceLaunchSpec(ExecutablePath, ExecutableSha256, arguments, userHome, scratchDirectory)
        {
            StartupOutputPath = startupOutputPath,
        };
    }

    /// <summary>Releases immutable cache access.  Callers must first stop the process below.</summary>
    public void Dispose() => lease.Dispose();
}
