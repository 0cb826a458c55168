/*
 * Builds and checks an inventory of a service payload directory. CaptureAsync resolves the root,
 * walks it with Inventory into sorted directory and file lists, and hashes each file through
 * HashAsync into a manifest. VerifyAsync walks a copy again, requires the same inventory, and
 * rehashes every listed file against its recorded length and SHA-256 digest. The cached flag marks
 * a stored copy: the walk skips .service-package.json, and permissions are checked with
 * InspectPrivate instead of IsExecutable. Seal passes every file, the manifest file, every
 * directory and the root to the file system's Seal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices;

internal sealed class ServicePackageFiles(ServiceFileSystem fileSystem) {
    private ServiceFileSystem fileSystem = fileSystem;

    /// <summary>
    /// Inventory runs with cached false, so a .service-package.json already in the source is
    /// captured as an ordinary file. Each length comes from the open stream and is then enforced by
    /// HashAsync, so a file that grows or shrinks while it is hashed fails the capture.
    /// </summary>
    internal async Task<ServicePackageManifest> CaptureAsync(string sourceDirectory, string entryPoint, CancellationToken cancellationToken = default) {
        string source = Root(sourceDirectory);
        (string[] directories, string[] entries) = Inventory(source, false);
        List<ServicePackageFile> files = [];
        foreach (string path in entries) {
            cancellationToken.ThrowIfCancellationRequested();
            using SafeFileHandle handle = fileSystem.Open(Path.Combine(source, path), false);
            using FileStream input = new(handle, FileAccess.Read);
            long length = input.Length;
            string digest = await HashAsync(input, length, null, cancellationToken).ConfigureAwait(false);
            files.Add(new(path, length, digest, fileSystem.IsExecutable(Path.Combine(source, path))));
        }
        ServicePackageManifest manifest = new(1, entryPoint, directories, files.ToArray());
        // Validate runs before returning, so a manifest it rejects never leaves this method.
        manifest.Validate();
        return manifest;
    }

    internal string Root(string path) {
        // Separators are turned into '/' before splitting, so '.' and '..' segments are found
        // whichever separator the path uses.
        if (!Path.IsPathFullyQualified(path) || path.Replace(Path.DirectorySeparatorChar, '/').Split('/').Any(part => part is "." or "..")) {
            throw new ArgumentException("A service payload requires an absolute path without traversal.", nameof(path));
        }
        using SafeFileHandle _ = fileSystem.Open(path, true);
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Recursively collects paths relative to root, with '/' separators and NFC form, and sorts
    /// each list ordinally so two walks of equal trees compare element by element.
    /// </summary>
    internal (string[] Directories, string[] Files) Inventory(string root, bool cached) {
        List<string> directories = [];
        List<string> files = [];
        void Scan(string directory) {
            using SafeFileHandle anchor = fileSystem.Open(directory, true);
            foreach (string entry in Directory.EnumerateFileSystemEntries(directory)) {
                // NFC normalization gives names that differ only in Unicode composition the same
                // relative path.
                string relative = Path.GetRelativePath(root, entry).Replace(Path.DirectorySeparatorChar, '/').Normalize(NormalizationForm.FormC);
                if (cached && relative == ".service-package.json") {
                    continue;
                }
                // The check runs before an entry is added, so at most 16,384 directories and files
                // together are accepted and the 16,385th throws.
                if (directories.Count + files.Count >= 16_384) {
                    throw new InvalidDataException("The package has too many entries.");
                }
                ServicePackageManifest.ValidatePath(relative);
                FileAttributes attributes = File.GetAttributes(entry);
                // Reparse points are rejected before the directory test, so a linked directory is
                // never descended into.
                if ((attributes & FileAttributes.ReparsePoint) != 0) {
                    throw new InvalidDataException("Service payloads cannot contain symbolic links.");
                }
                if ((attributes & FileAttributes.Directory) != 0) {
                    // Separators are counted in the directory's relative path: "a" has none and
                    // "a/b" has one, so directories nest at most 32 levels below root.
                    if (relative.Count(character => character == '/') >= 32) {
                        throw new InvalidDataException("The package exceeds its directory-depth limit.");
                    }
                    directories.Add(relative);
                    Scan(entry);
                } else {
                    using SafeFileHandle _ = fileSystem.Open(entry, false);
                    // The file is opened just above with the same call the hashing code uses, so
                    // an entry that cannot be opened fails during the walk.
                    files.Add(relative);
                }
            }
        }
        Scan(root);
        return (directories.Order(StringComparer.Ordinal).ToArray(), files.Order(StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// The input is hashed and copied to output, when output is given. Exactly length bytes are
    /// required, and length may be at most 4,294,967,296 bytes.
    /// </summary>
    internal static async Task<string> HashAsync(Stream input, long length, Stream? output, CancellationToken token) {
        if (length is < 0 or > 4_294_967_296) {
            throw new InvalidDataException("The payload file exceeds its size limit.");
        }
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[64 * 1024];
        long copied = 0;
        while (true) {
            // Each read asks for at most one byte more than remains, so growth is noticed without
            // reading far past the end. For length 10, the first request is 11 bytes. A 10-byte
            // file ends when a later read returns 0. A longer file pushes copied past 10 and
            // throws below. The int cast is bounded by the buffer size.
            int read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - copied + 1)), token).ConfigureAwait(false);
            if (read == 0) {
                break;
            }
            copied += read;
            if (copied > length) {
                throw new InvalidDataException("A payload file changed length while being read.");
            }
            hash.AppendData(buffer.AsSpan(0, read));
            if (output is not null) {
                await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            }
        }
        if (copied != length) {
            throw new InvalidDataException("A payload file is truncated.");
        }
        // The digest is lowercase hex; VerifyAsync compares digests ignoring case.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    internal async Task VerifyAsync(string root, ServicePackageManifest manifest, bool cached, CancellationToken token) {
        (string[] directories, string[] entries) = Inventory(root, cached);
        // Both sides are sorted ordinally, so any extra, missing or renamed entry fails, whatever
        // order the manifest lists them in.
        if (!directories.SequenceEqual(manifest.Directories.Order(StringComparer.Ordinal)) || !entries.SequenceEqual(manifest.Files.Select(file => file.Path).Order(StringComparer.Ordinal))) {
            throw new InvalidDataException("The service payload does not match its complete manifest inventory.");
        }
        if (cached) {
            // Prepending the empty path makes the root itself inspected along with each listed
            // directory.
            foreach (string relative in manifest.Directories.Prepend("")) {
                using SafeFileHandle handle = fileSystem.Open(Path.Combine(root, relative), true);
                fileSystem.InspectPrivate(handle, true, true, false);
            }
        }
        foreach (ServicePackageFile file in manifest.Files) {
            token.ThrowIfCancellationRequested();
            using SafeFileHandle handle = fileSystem.Open(Path.Combine(root, file.Path), false);
            // A cached copy is checked by InspectPrivate with the recorded executable flag; any
            // other tree must match that flag through IsExecutable.
            if (cached) {
                fileSystem.InspectPrivate(handle, false, true, file.Executable);
            } else if (fileSystem.IsExecutable(Path.Combine(root, file.Path)) != file.Executable) {
                throw new InvalidDataException("The payload executable flags do not match the manifest.");
            }
            using FileStream input = new(handle, FileAccess.Read);
            if (!(await HashAsync(input, file.Length, null, token).ConfigureAwait(false)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("A service payload file failed digest verification.");
            }
        }
    }

    internal void Seal(string root, ServicePackageManifest manifest) {
        foreach (ServicePackageFile file in manifest.Files) {
            fileSystem.Seal(Path.Combine(root, file.Path), file.Executable);
        }
        fileSystem.Seal(Path.Combine(root, ".service-package.json"), false);
        // Sorting by descending length puts every directory before its parent, because a child's
        // path extends its parent's. The root is sealed last.
        foreach (string directory in manifest.Directories.OrderByDescending(path => path.Length)) {
            fileSystem.Seal(Path.Combine(root, directory), true);
        }
        fileSystem.Seal(root, true);
    }
}
