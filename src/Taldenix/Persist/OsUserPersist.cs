/*
 * Keeps named assets as files under one root folder, with each store a folder and each
 * '/'-separated asset name turned into nested folders beneath it. Every public operation resolves
 * its target through StorePath or AssetPath, which check the names before any file is touched.
 * Saves write a uniquely named .tmp sibling and then move it over the target. Asset names ending
 * in .tmp are refused and enumeration skips such files, so temporaries never show up as assets.
 * PersistStrings adds UTF-8 text reads and saves on top of any IPersist.
 */
using System.Text;

namespace Taldenix.Persist;

/// <summary>
/// The durable asset store in the operating-system user's own folders: each store is a folder
/// under the root and each asset a file in it. An asset name may hold '/' separated folders; a
/// name that would leave its store is refused. Saves go through a temporary file and a move, so an
/// asset is either the old or the new content, never a torn mix.
/// </summary>
public sealed class OsUserPersist : IPersist
{
    /// <summary>The folder name under the user's state folder.</summary>
    public const string FolderName = "agent-ds";

    private readonly string root;

    /// <summary>Uses the user's state folder: <c>$XDG_STATE_HOME</c> (else <c>~/.local/state</c>) on Linux, the local application data folder elsewhere.</summary>
    public OsUserPersist()
        : this(Path.Combine(DefaultStateFolder(), FolderName))
    {
    }

    public OsUserPersist(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // The root is resolved once here, so a later change of the current directory does not move
        // the store.
        this.root = Path.GetFullPath(root);
    }

    public Task<bool> ExistsAsync(string storeName, string assetName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A missing asset gives false rather than an exception, but a bad name still throws from
        // AssetPath.
        return Task.FromResult(File.Exists(AssetPath(storeName, assetName)));
    }

    public Task<Stream?> OpenReadAsync(string storeName, string assetName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = AssetPath(storeName, assetName);
        try
        {
            // Sharing Read and Delete lets other readers and a delete or replacing move go ahead
            // while this stream is open; the caller owns and disposes the stream.
            return Task.FromResult<Stream?>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, FileOptions.Asynchronous));
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing folder and a missing file both mean the asset is absent.
            return Task.FromResult<Stream?>(null);
        }
    }

    public async Task SaveAsync(string storeName, string assetName, Stream content, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        var path = AssetPath(storeName, assetName);
        // Creates the folders for any '/' segments, for example notes/2024 for the asset
        // "notes/2024/a.json".
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // For "a.json" this gives "a.json.<32 hex digits>.tmp"; the GUID keeps concurrent saves
        // apart, and CreateNew fails rather than reuse an existing file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
            {
                // Copies from the stream's current position; the stream is neither rewound nor
                // disposed here.
                await content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
                await file.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // Replacing in one move means readers see either the whole old file or the whole new
            // one.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary is already gone, so this only removes a
            // partial file left by a failed or cancelled copy.
            File.Delete(temporary);
        }
    }

    public Task DeleteAsync(string storeName, string assetName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Folders emptied by the delete are left in place.
        File.Delete(AssetPath(storeName, assetName));
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<string>> EnumerateAsync(string storeName, string? assetNamePrefix, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var store = StorePath(storeName);
        if (!Directory.Exists(store))
        {
            return Task.FromResult<IReadOnlyList<string>>([]);
        }

        // Names come back relative to the store with '/' separators, so they can be passed
        // straight back to AssetPath; for example, the prefix "notes/" matches "notes/a.json".
        // Ordinal sorting keeps the order stable across platforms.
        IReadOnlyList<string> names = Directory.EnumerateFiles(store, "*", SearchOption.AllDirectories)
            .Where(static path => !path.EndsWith(".tmp", StringComparison.Ordinal))
            .Select(path => Path.GetRelativePath(store, path).Replace(Path.DirectorySeparatorChar, '/'))
            .Where(name => assetNamePrefix is null || name.StartsWith(assetNamePrefix, StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .ToList();
        return Task.FromResult(names);
    }

    private string StorePath(string storeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeName);
        // A store name must be a single segment, so it cannot reach a nested folder or a parent
        // folder.
        if (!IsSegment(storeName))
        {
            throw new ArgumentException($"'{storeName}' is not a valid store name.", nameof(storeName));
        }

        return Path.Combine(root, storeName);
    }

    private string AssetPath(string storeName, string assetName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetName);
        // Names such as "a//b", "/a" or "a/" produce empty segments, which IsSegment refuses, and
        // so does "../x".
        var segments = assetName.Split('/');
        // The .tmp suffix is kept for save temporaries, which enumeration hides.
        if (!segments.All(IsSegment) || assetName.EndsWith(".tmp", StringComparison.Ordinal))
        {
            throw new ArgumentException($"'{assetName}' is not a valid asset name.", nameof(assetName));
        }

        return Path.Combine([StorePath(storeName), .. segments]);
    }

    /// <summary>
    /// Refuses empty, ".", "..", and any slash, backslash or NUL, so a segment cannot climb upward
    /// or split into more folders.
    /// </summary>
    private static bool IsSegment(string segment) =>
        segment.Length > 0 && segment is not "." and not ".." && segment.IndexOfAny(['/', '\\', '\0']) < 0;

    private static string DefaultStateFolder()
    {
        if (OperatingSystem.IsLinux())
        {
            var state = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
            // Only a rooted XDG_STATE_HOME is used; an unset, empty or relative value falls back
            // to ~/.local/state.
            return Path.IsPathRooted(state)
                ? state
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state");
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
    }
}

/// <summary>Whole-text reads and writes of an asset, as UTF-8.</summary>
public static class PersistStrings
{
    /// <summary>Reads the asset as text, or null when it does not exist.</summary>
    public static async Task<string?> ReadStringAsync(this IPersist persist, string storeName, string assetName, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(persist);
        // A null stream means the asset is absent; await using disposes the stream after reading.
        await using var stream = await persist.OpenReadAsync(storeName, assetName, cancellationToken).ConfigureAwait(false);
        if (stream is null)
        {
            return null;
        }

        // The reader drops a leading UTF-8 byte order mark if the file has one.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Saves <paramref name="text"/> as the asset's whole content.</summary>
    public static async Task SaveStringAsync(this IPersist persist, string storeName, string assetName, string text, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(persist);
        ArgumentNullException.ThrowIfNull(text);
        // GetBytes writes no byte order mark, and the stream is read-only over that array.
        using var content = new MemoryStream(Encoding.UTF8.GetBytes(text), false);
        await persist.SaveAsync(storeName, assetName, content, cancellationToken).ConfigureAwait(false);
    }
}
