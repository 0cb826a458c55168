using System.Security.Cryptography;
using Taldenix.Search.Contracts;
using Taldenix.Search.Platform;

namespace Taldenix.Search.Service.Sources;

/// <summary>Where queued source work came from: a change event, or a listing walk.</summary>
internal enum SourceWorkOrigin
{
    Event,
    Listing,
}

/// <summary>How a changed path routes through the git views of a source.</summary>
internal enum GitRouteKind
{
    Outside,
    View,
    Repository,
    WorktreeFile,
    NoWork,
}

/// <summary>The service's own folders: never indexed, even when a source's root holds them.</summary>
internal sealed class ServiceOwnedPaths(ISourceFileSystem files, IReadOnlyList<string> paths)
{
    internal bool Contains(string locator) => paths.Any(path => files.Contains(path, locator));
}

/// <summary>What a registration leaves out: the service's folders, excluded folders and excluded file extensions.</summary>
internal sealed class SourceSelection(ISourceFileSystem files, ServiceOwnedPaths owned, SourceRegistration registration)
{
    internal bool Excludes(string locator, string root, bool directory)
    {
        if (owned.Contains(locator)) return true;
        if (!directory && registration.Exclusions.FileExtensions.Any(extension =>
                locator.EndsWith("." + extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase)))
            return true;
        if (!files.Contains(root, locator)) return false;
        string relative = files.RelativeName(root, locator);
        string[] parts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // An excluded folder is named by its relative path or by its name at any depth.
        return registration.Exclusions.Directories.Any(excluded =>
        {
            string name = excluded.Trim('/');
            return relative == name || relative.StartsWith(name + "/", StringComparison.Ordinal) ||
                   parts.Take(directory ? parts.Length : parts.Length - 1).Contains(name, StringComparer.Ordinal);
        });
    }
}

/// <summary>A file changed while it was being read.</summary>
internal sealed class SourceChangedException(string message) : IOException(message);

/// <summary>What was read of one file: where it is, its media type, length, digest and write time.</summary>
internal sealed record CapturedFile(
    string? Locator,
    string RelativePath,
    string MediaType,
    long ByteLength,
    string Sha256,
    long? ModifiedTicks,
    string? IdentityKey = null);

/// <summary>Reads a source file's identity: its bytes' digest and a media type named from its extension.</summary>
internal static class SourceCapture
{
    internal static async Task<CapturedFile> ReadAsync(ISourceFileSystem files, SourcePath path, string relativeName, CancellationToken token)
    {
        byte[] bytes;
        await using (Stream stream = await files.OpenReadAsync(path.Locator, token).ConfigureAwait(false))
        using (MemoryStream buffer = new())
        {
            await stream.CopyToAsync(buffer, token).ConfigureAwait(false);
            bytes = buffer.ToArray();
        }
        PathProbe after = await files.ProbeAsync(path.Locator, token).ConfigureAwait(false);
        if (after.State != PathProbeState.Present || after.Path.ByteLength != bytes.Length || after.Path.LastWrite != path.LastWrite)
            throw new SourceChangedException($"{relativeName} changed while it was read.");
        return Describe(relativeName, bytes) with { Locator = path.Locator, ModifiedTicks = path.LastWrite?.UtcTicks };
    }

    internal static CapturedFile Describe(string relativePath, byte[] bytes) =>
        new(null, relativePath, MediaTypeOf(relativePath), bytes.LongLength, Convert.ToHexStringLower(SHA256.HashData(bytes)), null);

    private static string MediaTypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html",
        ".pdf" => "application/pdf",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".m4a" => "audio/mp4",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        ".webm" => "video/webm",
        ".zip" or ".gz" or ".tar" or ".7z" or ".exe" or ".dll" or ".so" or ".bin" => "application/octet-stream",
        _ => "text/plain",
    };
}
