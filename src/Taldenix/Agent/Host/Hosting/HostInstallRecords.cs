/*
 * Builds per-upgrade file paths inside a directory and reads and writes the JSON records and
 * plain-text marker files for each upgrade. Every path comes from Named, which joins a kind, the
 * upgrade Guid and an extension. Readers catch IO, access and JSON errors and return null or an
 * empty list, so a missing, unreadable or malformed file looks the same as an absent one. Writers
 * go through Write, which fills a sibling .tmp file, flushes it to disk and then moves it over the
 * target.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Taldenix.Agent.Host.Hosting;

/// <summary>
/// Stored by WriteRollback as rollback-{guid}.json and read back by ReadRollback and ReadRollbacks.
/// </summary>
public sealed record HostRollbackRecord(
    Guid UpgradeId,
    string Build,
    string Reason,
    string LogPath,
    DateTimeOffset SwappedAt,
    DateTimeOffset RolledBackAt,
    bool Shown);

public static class HostInstallFiles
{
    public const string NoRestoreText = "No usable restore point; the new build stays.";

    public static string Swap(string directory, Guid upgradeId) => Named(directory, "swap", upgradeId, ".json");

    public static string Rollback(string directory, Guid upgradeId) => Named(directory, "rollback", upgradeId, ".json");

    public static string Serving(string directory, Guid upgradeId) => Named(directory, "serving", upgradeId, string.Empty);

    public static string Failed(string directory, Guid upgradeId) => Named(directory, "failed", upgradeId, string.Empty);

    public static string NoRestore(string directory, Guid upgradeId) => Named(directory, "norestore", upgradeId, string.Empty);

    public static string HelperLog(string directory, Guid upgradeId) => Named(directory, "helper", upgradeId, ".log");

    /// <summary>
    /// The logs folder is a sibling of the directory, not a child: trimming the trailing separator
    /// makes GetDirectoryName return the parent, so "/x/state/" yields
    /// "/x/logs/agent-ds-yyyyMMdd.log", with the day formatted in the invariant culture.
    /// </summary>
    public static string ApplicationLog(string directory, DateTimeOffset day) => Path.Combine(
        Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(directory))!,
        "logs",
        "agent-ds-" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");

    public static HostSwapRecord? ReadSwap(string directory, Guid upgradeId) => Read(Swap(directory, upgradeId), HostInstallJson.Default.HostSwapRecord);

    public static HostRollbackRecord? ReadRollback(string directory, Guid upgradeId) => Read(Rollback(directory, upgradeId), HostInstallJson.Default.HostRollbackRecord);

    /// <summary>
    /// Files that fail to read or parse are skipped, not reported.
    /// </summary>
    public static IReadOnlyList<HostRollbackRecord> ReadRollbacks(string directory) => ReadAll(directory, "rollback-*.json", HostInstallJson.Default.HostRollbackRecord);

    public static IReadOnlyList<HostSwapRecord> ReadSwaps(string directory) => ReadAll(directory, "swap-*.json", HostInstallJson.Default.HostSwapRecord);

    /// <summary>
    /// True if any one of the serving, failed, rollback or norestore files exists for this upgrade;
    /// the swap file alone does not count.
    /// </summary>
    public static bool IsDecided(string directory, Guid upgradeId) =>
        File.Exists(Serving(directory, upgradeId)) || File.Exists(Failed(directory, upgradeId)) || File.Exists(Rollback(directory, upgradeId)) || File.Exists(NoRestore(directory, upgradeId));

    public static void WriteSwap(string directory, HostSwapRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        Write(Swap(directory, record.UpgradeId), JsonSerializer.SerializeToUtf8Bytes(record, HostInstallJson.Default.HostSwapRecord));
    }

    public static void WriteRollback(string directory, HostRollbackRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        Write(Rollback(directory, record.UpgradeId), JsonSerializer.SerializeToUtf8Bytes(record, HostInstallJson.Default.HostRollbackRecord));
    }

    /// <summary>
    /// A null text is written as an empty file.
    /// </summary>
    public static void WriteText(string path, string text) => Write(path, Encoding.UTF8.GetBytes(text ?? string.Empty));

    public static string? ReadText(string path)
    {
        try
        {
            // Trimming drops surrounding whitespace and newlines, so a marker written with a
            // trailing newline reads back the same.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string Named(string directory, string kind, Guid upgradeId, string extension)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // The "D" format writes the Guid as 32 hex digits in hyphenated groups, matching the
        // "kind-*" search patterns used by ReadAll.
        return Path.Combine(directory, $"{kind}-{upgradeId:D}{extension}");
    }

    private static T[] ReadAll<T>(string directory, string pattern, JsonTypeInfo<T> type) where T : class
    {
        try
        {
            return Directory.Exists(directory)
                ? Directory.EnumerateFiles(directory, pattern).Select(path => Read(path, type)).OfType<T>().ToArray()
                : [];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static T? Read<T>(string path, JsonTypeInfo<T> type) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllBytes(path), type) : null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private static void Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target, so the final move stays within one directory.
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            // Flushing through to disk before the move means the target holds either its previous
            // content or the complete new bytes, never a partial write.
            stream.Flush(true);
        }

        // Overwrite replaces any earlier record for the same upgrade.
        File.Move(temporary, path, overwrite: true);
    }
}
