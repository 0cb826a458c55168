namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>The seam through which finished files are made durable: the platform installs how a
/// directory's new entries reach the disk.</summary>
public static class DurableFile
{
    private static IDirectorySync? directorySync;

    /// <summary>The last installed backend wins; null is rejected.</summary>
    public static void UseDirectorySync(IDirectorySync sync) => Volatile.Write(
        ref directorySync, sync ?? throw new ArgumentNullException(nameof(sync)));

    /// <summary>Throws until the platform has installed a backend.</summary>
    public static IDirectorySync DirectorySync => Volatile.Read(ref directorySync) ?? throw new InvalidOperationException(
        "No directory-sync backend is installed; the platform installs one at startup.");
}
