/*
 * Unpacks a driver's zip or gzip-compressed tar archive into a destination directory and accepts
 * only what the catalog entry lists. ExtractAsync picks a reader from the artifact's file name.
 * Each reader walks the entries in archive order and hands directories, links and files to a
 * single Extraction instance. That instance holds the shared state: the listed files and links,
 * the directories their paths imply, and the names already admitted. Files are hashed while they
 * stream to disk. Links are only recorded, and Finish creates them after it confirms that every
 * listed file and link appeared.
 */
using System.Buffers;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Engines;

namespace Taldenix.Agent.Host.Core.Drivers;

/// <summary>A symbolic link inside a driver package.</summary>
/// <param name="Path">The entry within the driver, '/'-separated.</param>
/// <param name="Target">The link's target, relative to the link's own directory, '/'-separated.</param>
public sealed record DriverLink(string Path, string Target);

/// <summary>One driver as the index delivers it: what the catalog lists, plus the file's identity.</summary>
/// <param name="Artifact">The file's name and the files it holds with their sizes and hashes.</param>
/// <param name="Backends">The backends it offers.</param>
/// <param name="Links">The package's symlinks.</param>
/// <param name="Key">What the host installs it under.</param>
public sealed record DriverCatalogEntry(DriverArtifact Artifact, IReadOnlyList<string> Backends,
    IReadOnlyList<DriverLink> Links, DriverInstallKey Key);

/// <summary>Unpacks a driver's release archive, checking every entry against the catalog.</summary>
/// <remarks>
/// The catalog lists every file with its size and SHA-256; an archive entry has to match both before
/// the file is accepted. Everything else is refused: an entry that is not a listed regular file, directory
/// or link, a reparse point, an encrypted entry, an unsafe or non-normal name, a duplicate, and a length or
/// stream past the listed size.
/// </remarks>
internal static class DriverArchive
{
    private const string FormatZip = "zip";
    private const string FormatTarGzip = "tar.gz";
    private const int BufferSize = 65536;
    /// <summary>
    /// Masks the Unix type bits that a zip entry carries in the high 16 bits of its external
    /// attributes; within the mask, 0x4000 marks a directory and 0x8000 a regular file.
    /// </summary>
    private const int UnixType = 0xF000;
    private const int UnixTypeDirectory = 0x4000;
    private const int UnixTypeFile = 0x8000;
    /// <summary>
    /// The DOS attribute bit in the low 16 bits of the external attributes that marks a reparse
    /// point.
    /// </summary>
    private const int DosReparsePoint = 0x400;

    /// <returns>The name's format, or null when the name ends in neither suffix.</returns>
    internal static string? FormatOf(string fileName)
    {
        // The comparison is ordinal, so the case must match: "driver.ZIP" returns null.
        if (fileName.EndsWith(".tar.gz", StringComparison.Ordinal)) return FormatTarGzip;
        if (fileName.EndsWith(".zip", StringComparison.Ordinal)) return FormatZip;
        return null;
    }

    /// <returns>A link's target resolved from within its own directory, or null when it climbs or is absolute.</returns>
    internal static string? ResolveLink(string linkPath, string target)
    {
        // Refuses empty, absolute, backslashed or drive-style targets such as "C:x" before any
        // component is walked.
        if (string.IsNullOrEmpty(target) || target[0] == '/' || target.Contains('\\', StringComparison.Ordinal)
            || (target.Length > 1 && target[1] == ':')) return null;
        // Starts from the link's own directory: for "lib/libfoo.so" the list is ["lib"], and for a
        // top-level link it is empty.
        var resolved = linkPath.Split('/')[..^1].ToList();
        foreach (var component in target.Split('/'))
        {
            // An empty component, as in "a//b" or a trailing slash, is refused rather than
            // skipped.
            if (component.Length == 0) return null;
            if (component is ".") continue;
            if (component is "..")
            {
                // Climbing above the package root fails: with link "lib/x", the target "../../y"
                // removes "lib" and then finds nothing left to remove.
                if (resolved.Count == 0) return null;
                resolved.RemoveAt(resolved.Count - 1);
                continue;
            }
            resolved.Add(component);
        }
        // A target that resolves to the root itself, such as "lib/x" to "..", gives null; "lib/x"
        // to "../bin/foo" gives "bin/foo".
        return resolved.Count == 0 ? null : string.Join('/', resolved);
    }

    /// <summary>Unpacks the archive into the given destination directory.</summary>
    internal static async Task ExtractAsync(
        string archivePath, DriverCatalogEntry entry, string destination, CancellationToken cancellationToken)
    {
        var extraction = new Extraction(entry, destination);
        await using var input = new FileStream(
            archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The format comes from the catalog's file name, not from the archive's bytes.
        switch (FormatOf(entry.Artifact.FileName))
        {
            case FormatZip: await ExtractZipAsync(input, extraction, cancellationToken).ConfigureAwait(false); break;
            case FormatTarGzip: await ExtractTarAsync(input, extraction, cancellationToken).ConfigureAwait(false); break;
            default: throw new InvalidDataException("The archive format is not supported.");
        }
        // Runs only when every entry was accepted; an exception from any entry skips it, so no
        // link is created.
        extraction.Finish();
    }

    private static async Task ExtractZipAsync(Stream input, Extraction extraction, CancellationToken cancellationToken)
    {
        // leaveOpen lets the FileStream's own await using close the input.
        using var archive = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
        foreach (var zipEntry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (zipEntry.IsEncrypted) throw new InvalidDataException($"The archive holds an encrypted entry: {zipEntry.FullName}.");
            var directory = zipEntry.FullName.EndsWith('/');
            // A type of 0 means the archive stored no Unix mode, which is accepted for both files
            // and directories; a symlink's 0xA000 is refused.
            var type = zipEntry.ExternalAttributes >> 16 & UnixType;
            if (type is not (0 or UnixTypeDirectory or UnixTypeFile)
                || (type is UnixTypeDirectory && !directory)
                || (type is UnixTypeFile && directory)
                || (zipEntry.ExternalAttributes & DosReparsePoint) != 0
                || (directory && zipEntry.Length != 0))
                throw new InvalidDataException($"The archive holds an entry that is not a regular file or directory: {zipEntry.FullName}.");
            // Drops the trailing slash so the name matches the directory prefixes that Extraction
            // builds from listed paths.
            var name = directory ? zipEntry.FullName[..^1] : zipEntry.FullName;
            if (directory) extraction.Directory(name);
            else await using (var content = zipEntry.Open())
                await extraction.FileAsync(name, zipEntry.Length, content, cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task ExtractTarAsync(Stream input, Extraction extraction, CancellationToken cancellationToken)
    {
        // Both wrappers leave their inner streams open, so each stream is closed once, by its own
        // await using.
        await using var gzip = new GZipStream(input, CompressionMode.Decompress, leaveOpen: true);
        await using var reader = new TarReader(gzip, leaveOpen: true);
        TarEntry? entry;
        while ((entry = await reader.GetNextEntryAsync(cancellationToken: cancellationToken).ConfigureAwait(false)) is not null)
        {
            // Global pax headers name no path and are skipped.
            if (entry.EntryType is TarEntryType.GlobalExtendedAttributes) continue;
            // Strips the "./" prefix that tarballs packed from "." commonly carry; "./" alone
            // becomes the empty root entry skipped below.
            var name = entry.Name.StartsWith("./", StringComparison.Ordinal) ? entry.Name[2..] : entry.Name;
            if (name.Length == 0 && entry.EntryType is TarEntryType.Directory) continue;
            switch (entry.EntryType)
            {
                case TarEntryType.Directory:
                    extraction.Directory(name.EndsWith('/') ? name[..^1] : name);
                    break;
                case TarEntryType.SymbolicLink:
                    // The raw LinkName is compared verbatim with the catalog's target.
                    extraction.Link(name, entry.LinkName);
                    break;
                case TarEntryType.RegularFile:
                case TarEntryType.V7RegularFile:
                    // DataStream is null for an entry without data; Stream.Null reads zero bytes,
                    // so a listed empty file still passes the length and hash checks.
                    await extraction.FileAsync(name, entry.Length, entry.DataStream ?? Stream.Null, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                default:
                    // Hard links, devices, FIFOs and every other entry type are refused.
                    throw new InvalidDataException($"The archive holds a {entry.EntryType} entry, which drivers must not contain: {name}.");
            }
        }
    }

    /// <summary>The archive's entries, checked one by one against the catalog while each file's bytes are hashed on the way out.</summary>
    private sealed class Extraction
    {
        private readonly string destination;
        private readonly Dictionary<string, DriverFile> files;
        private readonly Dictionary<string, string> links;
        /// <summary>
        /// Holds every proper prefix of a listed file or link path, the only directories an archive
        /// may declare.
        /// </summary>
        private readonly HashSet<string> directories = new(StringComparer.Ordinal);
        /// <summary>
        /// Ignores case, so "Lib/a" after "lib/a" is refused as a duplicate and cannot collide on a
        /// case-insensitive file system.
        /// </summary>
        private readonly HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Links are held until Finish, after every file has been written.
        /// </summary>
        private readonly List<DriverLink> pendingLinks = [];

        internal Extraction(DriverCatalogEntry entry, string destination)
        {
            this.destination = Path.GetFullPath(destination);
            files = entry.Artifact.Files.ToDictionary(file => file.Path, StringComparer.Ordinal);
            links = entry.Links.ToDictionary(link => link.Path, link => link.Target, StringComparer.Ordinal);
            // "lib/x/y.so" adds "lib" and "lib/x"; a top-level path has no slash and adds nothing.
            foreach (var path in files.Keys.Concat(links.Keys))
                for (var cut = path.IndexOf('/'); cut >= 0; cut = path.IndexOf('/', cut + 1))
                    directories.Add(path[..cut]);
        }

        internal void Directory(string name)
        {
            name = Admit(name);
            // A directory that is not an ancestor of some listed path, such as an unlisted empty
            // one, is refused.
            if (!directories.Contains(name))
                throw new InvalidDataException($"The archive holds a directory that contains no listed file: {name}.");
            System.IO.Directory.CreateDirectory(Path.Combine(destination, name));
        }

        internal void Link(string name, string target)
        {
            name = Admit(name);
            if (!links.TryGetValue(name, out var listed) || !string.Equals(listed, target, StringComparison.Ordinal))
                throw new InvalidDataException($"The archive holds a link the catalog does not list with that target: {name}.");
            pendingLinks.Add(new DriverLink(name, target));
        }

        internal async Task FileAsync(string name, long declaredLength, Stream content, CancellationToken cancellationToken)
        {
            name = Admit(name);
            if (!files.TryGetValue(name, out var listed)) throw new InvalidDataException($"The archive holds a file the catalog does not list: {name}.");
            // The declared length is checked before anything is written.
            if (declaredLength != listed.Size) throw new InvalidDataException($"The archive entry {name} does not have the listed length.");
            var target = Path.Combine(destination, name);
            // Archives may omit directory entries, so the parent directory is created here.
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
            try
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long written = 0;
                await using (var output = new FileStream(
                    target, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    while (true)
                    {
                        // Asks for at most one byte past the listed size, so a longer stream shows
                        // up after one extra byte: with Size 10 and 10 bytes written, want is 1,
                        // and reading that byte makes written 11 and throws.
                        var want = (int)Math.Min(buffer.Length, listed.Size - written + 1);
                        var read = await content.ReadAsync(buffer.AsMemory(0, want), cancellationToken).ConfigureAwait(false);
                        if (read == 0) break;
                        written += read;
                        if (written > listed.Size) throw new InvalidDataException($"The archive entry {name} is longer than the listed length.");
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    }
                    await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                }
                // The written != Size test catches a stream that is too short; the hash is
                // compared as lowercase hex with ordinal equality.
                if (written != listed.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != listed.Sha256)
                    throw new InvalidDataException($"The archive entry {name} does not match the listed SHA-256.");
            }
            finally
            {
                // Clearing the array keeps file bytes from lingering in the shared pool.
                ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
            }
            // Gives 0644, or 0755 when the catalog marks the file executable.
            var modes = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;
            if (listed.Executable) modes |= UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
            FileModes.Current.Write(target, modes);
        }

        internal void Finish()
        {
            // Only files and links are required; the first path that was never admitted is the one
            // reported.
            var missing = files.Keys.Concat(links.Keys).FirstOrDefault(path => !seen.Contains(path));
            if (missing is not null) throw new InvalidDataException($"The archive does not hold the listed path {missing}.");
            foreach (var link in pendingLinks)
                File.CreateSymbolicLink(Path.Combine(destination, link.Path), link.Target);
        }

        private string Admit(string name)
        {
            string normalized;
            // A name the normalizer rejects is reported as InvalidDataException, like every other
            // refusal in the archive.
            try { normalized = PluginPackagePath.Normalize(name); }
            catch (ArgumentException ex) { throw new InvalidDataException($"The archive holds an unsafe entry name: {name}.", ex); }
            // A name that normalizes to a different spelling is refused rather than rewritten, so
            // the admitted name is exactly the one in the archive.
            if (!string.Equals(normalized, name, StringComparison.Ordinal))
                throw new InvalidDataException($"The archive holds an entry name that is not in normal form: {name}.");
            // This check runs for directories, links and files alike, so a name may appear only
            // once across all three kinds.
            if (!seen.Add(normalized))
                throw new InvalidDataException($"The archive holds {name} twice, or two names that differ only by case.");
            return normalized;
        }
    }
}
