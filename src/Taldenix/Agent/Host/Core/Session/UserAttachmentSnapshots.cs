using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Session;

/// Composer attachments are local copies, not provider inputs or live
/// references. The caller supplies stable IDs; this owns only filesystem shape.
public static class UserAttachmentSnapshots
{
    /// <summary>
    /// Read and written with Volatile so a test override is seen across threads.
    /// </summary>
    private static string? directoryForTests;

    public static string DefaultDirectory =>
        Volatile.Read(ref directoryForTests) ??
        AppPaths.UserAttachmentsDirectory;

    internal static void UseDirectoryForTests(string? directory) =>
        Volatile.Write(ref directoryForTests, directory);

    /// Stable per attempt, but independent of any session/message row.
    public static string PathFor(string folder, Guid id, string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // The file name goes through SafeName, so a caller's name cannot add path segments.
        return Path.Combine(folder, id.ToString("D"),
            SourceFilesNote.SafeName(fileName));
    }

    /// <summary>
    /// True only for a fully qualified path whose file name already equals its safe form and whose
    /// parent is named by a GUID in "D" format.
    /// </summary>
    public static bool IsSnapshot(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (!Path.IsPathFullyQualified(path)) return false;
        var file = Path.GetFileName(path);
        return file is { Length: > 0 } && file == SourceFilesNote.SafeName(file) &&
            FolderOf(path) is not null;
    }

    /// The snapshot's UUID-named parent, exactly one level below this folder.
    public static string? FolderOf(string snapshotPath)
    {
        ArgumentNullException.ThrowIfNull(snapshotPath);
        var folder = Path.GetDirectoryName(snapshotPath);
        // Only the parent folder's name is checked; the folder above it is not compared with any
        // base directory.
        return folder is not null &&
            Guid.TryParseExact(Path.GetFileName(folder), "D", out _)
                ? folder
                : null;
    }
}
