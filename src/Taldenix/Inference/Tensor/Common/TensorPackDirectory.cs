using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>
/// A sandboxed per-user directory containing complete verified tensor packages.
/// </summary>
internal sealed class TensorPackDirectory
{
    /// <summary>
    /// One mebibyte (1,048,576 bytes) serves as the buffer for both reading and the staging copy.
    /// </summary>
    private const int CopyBufferSize = 1024 * 1024;
    /// <summary>
    /// The leading dot keeps staging apart from pack folders, and ValidateAssetName refuses it as a
    /// first segment so assets can never address staging files.
    /// </summary>
    private const string InternalDirectoryName = ".tensor-staging";

    /// <summary>
    /// Gets the application's normal per-user location for verified tensor packages.
    /// This never resolves to a shared version-specific or global runtime location.
    /// </summary>
    public static string DefaultRootDirectory
    {
        get
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Without this check, an empty folder path would make Path.Combine yield a relative
            // path under the current directory.
            if (string.IsNullOrWhiteSpace(localAppData))
                throw new InvalidOperationException("The operating system did not provide a per-user local application-data directory.");

            return Path.Combine(localAppData, "Taldenix Studios", "Inference", "Tensor");
        }
    }
    private readonly string _rootDirectory;

    /// <summary>
    /// Creates a directory backend rooted at a complete manifest-asset root.
    /// </summary>
    /// <param name="rootDirectory">The directory containing the manifest.</param>
    public TensorPackDirectory(string rootDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        // The root is normalized once here so the prefix check in GetPath compares against a
        // stable absolute path.
        _rootDirectory = Path.GetFullPath(rootDirectory);
    }

    /// <summary>
    /// Resolves a logical asset name without permitting root escape or aliasing.
    /// </summary>
    /// <param name="assetName">The logical name requested from the manifest.</param>
    /// <returns>The sandboxed physical path.</returns>
    public string GetPath(string assetName)
    {
        var validatedName = ValidateAssetName(assetName);
        // Forward slashes become the platform separator before resolving, so "packs/a/b" maps to
        // nested folders on every OS; GetFullPath also collapses anything the name validation let
        // through.
        var candidate = Path.GetFullPath(Path.Combine(_rootDirectory, validatedName.Replace('/', Path.DirectorySeparatorChar)));
        // Appending the separator makes a sibling such as "Tensor2" fail the prefix test against
        // root "Tensor"; the root itself also fails, so an asset can never be the directory.
        var rootWithSeparator = _rootDirectory.EndsWith(Path.DirectorySeparatorChar)
            ? _rootDirectory
            : _rootDirectory + Path.DirectorySeparatorChar;
        // Ordinal comparison is case-sensitive, so on a case-insensitive filesystem a differently
        // cased path to the same folder is rejected rather than accepted.
        if (!candidate.StartsWith(rootWithSeparator, StringComparison.Ordinal))
            throw new UnauthorizedAccessException($"Asset '{assetName}' resolves outside its tensor pack directory.");

        return candidate;
    }

    /// <summary>
    /// Enumerates complete installed manifests without treating unrelated files as assets.
    /// </summary>
    /// <returns>Sorted manifest asset names.</returns>
    internal IReadOnlyList<string> EnumerateManifestNames()
    {
        var packsDirectory = Path.Combine(_rootDirectory, "packs");
        if (!Directory.Exists(packsDirectory))
            return [];

        var names = new List<string>();
        // Only the fixed depth packs/<model>/<pack>/install.json counts; loose files or deeper
        // folders are never reported.
        foreach (var modelDirectory in Directory.EnumerateDirectories(packsDirectory))
        {
            foreach (var pack in Directory.EnumerateDirectories(modelDirectory))
            {
                if (File.Exists(Path.Combine(pack, "install.json")))
                    names.Add($"packs/{Path.GetFileName(modelDirectory)}/{Path.GetFileName(pack)}/install.json");
            }
        }

        // Ordinal sorting gives the same order on every machine and culture.
        names.Sort(StringComparer.Ordinal);
        return names;
    }

    /// <summary>
    /// Opens a mmap-compatible read stream, returning null when the asset is missing.
    /// </summary>
    public Task<Stream?> OpenReadAsync(string assetName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // FileShare.Delete allows Publish to replace or DeleteAsync to remove the file while a
            // reader still holds it open.
            return Task.FromResult<Stream?>(new FileStream(
                GetPath(assetName),
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete,
                bufferSize: CopyBufferSize,
                options: FileOptions.SequentialScan | FileOptions.Asynchronous));
        }
        catch (FileNotFoundException)
        {
            return Task.FromResult<Stream?>(null);
        }
        catch (DirectoryNotFoundException)
        {
            return Task.FromResult<Stream?>(null);
        }
    }

    /// <summary>
    /// Returns a fresh temporary file path inside the root's private staging directory.
    /// Staging beneath the same root keeps the final Move in one filesystem rather than hiding a cross-device fallback.
    /// </summary>
    /// <returns>The sandboxed temporary file path.</returns>
    public string CreateStagingPath()
    {
        var stagingDirectory = Path.Combine(_rootDirectory, InternalDirectoryName);
        // CreateDirectory does nothing when the folder already exists, so repeated calls are
        // harmless.
        Directory.CreateDirectory(stagingDirectory);
        // A new GUID per call keeps concurrent downloads from sharing a staging file.
        return Path.Combine(stagingDirectory, $"{Guid.NewGuid():N}.tmp");
    }

    /// <summary>
    /// Atomically publishes a verified staging file to its normal addressable asset path.
    /// Overwrite is deliberate: after package verification, a replacement is authoritative for this local cache.
    /// </summary>
    /// <param name="stagingPath">A previously created staging path beneath the same root.</param>
    /// <param name="assetName">The logical manifest asset name.</param>
    public void Publish(string stagingPath, string assetName)
    {
        var destinationPath = GetPath(assetName);
        // The parent folders for nested asset names are created on demand before the move.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        // The staging path is not checked here; callers must pass one from CreateStagingPath so
        // the move stays inside the root's filesystem.
        File.Move(stagingPath, destinationPath, overwrite: true);
    }

    /// <summary>
    /// Removes interrupted sandboxed downloads older than the supplied age.
    /// </summary>
    public void RemoveAbandonedStaging(TimeSpan age)
    {
        var internalDirectory = new DirectoryInfo(Path.Combine(_rootDirectory, InternalDirectoryName));
        if (!internalDirectory.Exists) return;

        // Files written after now minus age are kept, so a zero age removes every staging file
        // older than the present moment.
        var cutoff = DateTime.UtcNow - age;
        // Only *.tmp files are touched, matching the names CreateStagingPath produces.
        foreach (var file in internalDirectory.EnumerateFiles("*.tmp"))
        {
            try
            {
                if (file.LastWriteTimeUtc < cutoff) file.Delete();
            }
            catch (IOException)
            {
                // Either another process still owns it, or it disappeared after enumeration.
            }
            catch (UnauthorizedAccessException)
            {
                // Cleanup is opportunistic.
            }
        }
    }

    /// <summary>
    /// Stream a package asset through a private staging file, then atomically publish it.
    /// This is the required path for downloaded tensors so verification cannot race normal asset consumers.
    /// </summary>
    public async Task SaveAsync(string assetName, Stream content, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (!content.CanRead) throw new ArgumentException("The content stream must be readable.", nameof(content));
        cancellationToken.ThrowIfCancellationRequested();

        var stagingPath = CreateStagingPath();
        try
        {
            await using (var output = new FileStream(
                stagingPath,
                new FileStreamOptions
                {
                    Access = FileAccess.Write,
                    BufferSize = CopyBufferSize,
                    Mode = FileMode.CreateNew,
                    Options = FileOptions.WriteThrough | FileOptions.SequentialScan | FileOptions.Asynchronous,
                    Share = FileShare.None,
                }))
            {
                await content.CopyToAsync(output, CopyBufferSize, cancellationToken).ConfigureAwait(false);
                // FlushAsync empties the managed buffer, and Flush(true) then asks the OS to
                // commit the data to disk before the file becomes visible under its asset name.
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                output.Flush(flushToDisk: true);
            }
            // A cancellation that arrives after the copy still stops the publish, leaving the
            // previous asset in place.
            cancellationToken.ThrowIfCancellationRequested();

            Publish(stagingPath, assetName);
        }
        finally
        {
            // After a successful move the staging file is already gone, and File.Delete ignores a
            // missing file; after a failure, this removes the partial download.
            File.Delete(stagingPath);
        }
    }

    /// <summary>
    /// Deletes a sandboxed logical asset.
    /// </summary>
    public Task DeleteAsync(string assetName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // File.Delete does not throw for a missing file, so deleting an absent asset succeeds.
        File.Delete(GetPath(assetName));
        return Task.CompletedTask;
    }

    private static string ValidateAssetName(string assetName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetName);
        // Backslashes are rejected so the name has one separator form everywhere and cannot
        // smuggle Windows separators past segment checks.
        if (Path.IsPathRooted(assetName) || assetName.Contains('\\'))
            throw new ArgumentException("A tensor asset name must be a root-relative logical path using '/'.", nameof(assetName));

        var segments = assetName.Split('/');
        // Empty segments reject "a//b", a leading slash, or a trailing slash, and "."/".." are
        // banned; the staging-name match ignores case so case-insensitive filesystems are covered.
        if (segments.Any(static segment => string.IsNullOrEmpty(segment) || segment == "." || segment == "..") ||
            string.Equals(segments[0], InternalDirectoryName, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("A tensor asset name contains an invalid path segment.", nameof(assetName));
        }

        return assetName;
    }
}
