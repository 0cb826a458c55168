/*
 * Implements the Linux form of the source filesystem. Probe turns a path into a SourcePath that
 * carries its kind, size, write time and mount point. Open reads regular files only, and
 * AllowExecution sets permission bits. The entry is classified as itself, while the reported path
 * and key have links resolved. MountPoint rereads /proc/self/mounts on every probe. Volume
 * watching does nothing, so callers never get change or failure callbacks from this class.
 */
namespace Taldenix.Search.Platform.SystemIO;

/// <summary>
/// The Linux source filesystem: case-sensitive path keys, entries read through System.IO, and no
/// volume notifications (a mount change reaches sources through their next reconcile).
/// </summary>
public sealed class LinuxSourceFileSystem : SourceFileSystem
{
    protected override PathProbe Probe(string locator)
    {
        var full = FullPath(locator);
        // Directory.Exists follows symlinks, so a link to a folder gets a DirectoryInfo here and
        // is still classified as Link below, because its LinkTarget is set.
        FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
        try
        {
            // A dangling link fails Exists but keeps a LinkTarget, so it is probed as a Link and
            // not reported Missing.
            if (!info.Exists && info.LinkTarget is null)
                return new PathProbe(PathProbeState.Missing, null!, "The filesystem entry is unavailable.");
            // The order matters: a link wins over folder and device, and File is the fallback, so
            // the FileInfo cast for Length only runs on entries that never came from a
            // DirectoryInfo.
            var kind = info.LinkTarget is not null ? SourceEntryKind.Link
                : info is DirectoryInfo ? SourceEntryKind.Folder
                : (info.Attributes & FileAttributes.Device) != 0 ? SourceEntryKind.Other
                : SourceEntryKind.File;
            // As on macOS, the entry is classified itself, but the reported path has links resolved.
            var resolved = info.LinkTarget is null ? info.FullName : info.ResolveLinkTarget(true)?.FullName ?? info.FullName;
            return new PathProbe(
                PathProbeState.Supported,
                new SourcePath(resolved, PathKey(resolved), null, kind,
                    kind == SourceEntryKind.File ? ((FileInfo)info).Length : null,
                    info.LastWriteTimeUtc, MountPoint(resolved)),
                null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become Unavailable; any other exception, including one
            // from FullPath before the try, propagates to the caller.
            return new PathProbe(PathProbeState.Unavailable, null!, "The filesystem entry is unavailable.");
        }
    }

    /// <summary>
    /// Keys are the full path with no case folding, so /data/A and /data/a are distinct keys.
    /// </summary>
    protected override string PathKey(string locator) => FullPath(locator);

    /// <summary>The longest mount point in /proc/self/mounts that holds the path (spaces and tabs come octal-escaped).</summary>
    private static string MountPoint(string path)
    {
        var best = "/";
        foreach (var line in File.ReadLines("/proc/self/mounts"))
        {
            var fields = line.Split(' ');
            if (fields.Length < 2) continue;
            var mount = System.Text.RegularExpressions.Regex.Replace(fields[1], @"\\([0-7]{3})",
                match => ((char)Convert.ToInt32(match.Groups[1].Value, 8)).ToString());
            // Matches only at a path-component boundary and keeps the longest. For /mnt/data/x
            // with mounts /, /mnt and /mnt/data the result is /mnt/data, while /mnt/database never
            // matches /mnt/data because the prefix must be /mnt/data/. TrimEnd turns the root
            // mount into the prefix /.
            if (mount.Length > best.Length && (path == mount || path.StartsWith(mount.TrimEnd('/') + "/", StringComparison.Ordinal)))
                best = mount;
        }
        return best;
    }

    protected override Stream OpenRegular(string locator)
    {
        var stream = new FileStream(locator, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // The link check runs after the open, so a link is refused by disposing the stream it
        // already opened and then throwing.
        if (new FileInfo(locator).LinkTarget is null) return stream;
        stream.Dispose();
        throw new IOException("The source entry is not a readable regular file.");
    }

    /// <summary>
    /// Both callbacks are dropped; the returned object's Dispose is a no-op.
    /// </summary>
    protected override IDisposable WatchVolumes(Action changed, Action failed) => new NoVolumeWatch();

    /// <summary>
    /// Replaces the whole mode with rwxr-xr-x (0755), whatever bits the file had before.
    /// </summary>
    public override void AllowExecution(string locator) =>
        File.SetUnixFileMode(
            locator,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);

    private sealed class NoVolumeWatch : IDisposable
    {
        public void Dispose() { }
    }
}
