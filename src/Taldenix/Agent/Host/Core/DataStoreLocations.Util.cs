/*
 * Path helpers for data store roots: a null location means the default root, and paths compare
 * ordinally as full paths without trailing separators.
 */
namespace Taldenix.Agent.Host.Core;

public sealed partial class DataStoreLocations
{
    private string RootOf(string? location) => location ?? Path.Combine(locations.HomeDirectory, "data-store");

    private static bool Same(string left, string right) =>
        string.Equals(Full(left), Full(right), StringComparison.Ordinal);

    /// <summary>Whether <paramref name="path"/> is under <paramref name="folder"/>.</summary>
    private static bool Inside(string path, string folder) =>
        Full(path).StartsWith(Full(folder) + Path.DirectorySeparatorChar, StringComparison.Ordinal);

    /// <summary>
    /// Trimming makes "D:\data\" equal "D:\data".
    /// </summary>
    private static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
