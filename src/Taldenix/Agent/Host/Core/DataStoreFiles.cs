using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Taldenix.Agent.Host.Core;

/// <summary>
/// The host's SQLite-specific file operations over the abstract Persist data
/// store: companion-aware copying, in-use and integrity probes, and deletion
/// retiring every companion the engine may have written. The interfaces are
/// SQLite-named — the standing engine exception;
/// the implementation belongs in the persistence layer when this capability set
/// stops being scalar file operations.
/// </summary>
public static class DataStoreFiles
{
    /// <summary>The suffix a store moved aside carries.</summary>
    public const string MovedSuffix = ".moved";

    /// <summary>The suffixes of every file SQLite may write for a database: the file
    /// itself, its write-ahead log, shared-memory index, and rollback journal.</summary>
    public static readonly IReadOnlyList<string> Companions = ["", "-wal", "-shm", "-journal"];

    /// <summary>Online-copies a SQLite database without interrupting a live connection.</summary>
    public static void Copy(string sourceFile, string targetFile)
    {
        using var source = Open(sourceFile, SqliteOpenMode.ReadWrite);
        using var target = Open(targetFile, SqliteOpenMode.ReadWriteCreate);
        // Backup uses the SQLite online backup API, which reads a consistent snapshot while other
        // connections stay open.
        source.BackupDatabase(target);
    }

    /// <summary>Copies an already verified store that a failed migration is returning to use.
    /// Its source is exclusively locked around the backup, retaining SQLite's declared handle
    /// ownership boundary.</summary>
    public static void CopyUnused(string sourceFile, string targetFile)
    {
        using var source = Open(sourceFile, SqliteOpenMode.ReadWrite);
        // The exclusive lock is taken before the target opens, so the backup cannot start while
        // another process holds the source.
        TakeExclusiveLock(source, TimeSpan.FromSeconds(2));
        using var target = Open(targetFile, SqliteOpenMode.ReadWriteCreate);
        source.BackupDatabase(target);
    }

    /// <summary>True when taking an exclusive lock is refused as busy or locked because
    /// another process holds the file — it is a running host's live store.</summary>
    public static bool IsInUse(string file)
    {
        try
        {
            using var connection = Open(file, SqliteOpenMode.ReadWrite);
            // Opening alone succeeds beside a live store; the exclusive lock is
            // what a running host refuses.
            TakeExclusiveLock(connection, TimeSpan.FromSeconds(1));
            return false;
        }
        catch (SqliteException error) when (error.SqliteErrorCode is 5 or 6)
        {
            return true;
        }
    }

    private static void TakeExclusiveLock(SqliteConnection connection, TimeSpan limit)
    {
        using var locking = connection.CreateCommand();
        // Exclusive locking mode keeps the lock once it is acquired; the read below is what
        // acquires it.
        locking.CommandText = "PRAGMA locking_mode = EXCLUSIVE;";
        locking.ExecuteNonQuery();
        using var touch = connection.CreateCommand();
        // Fractional limits round up to whole seconds, since the command timeout is an integer.
        touch.CommandTimeout = (int)Math.Ceiling(limit.TotalSeconds);
        touch.CommandText = "SELECT count(*) FROM sqlite_master;";
        touch.ExecuteScalar();
    }

    /// <summary>True when the file presents SQLite's header magic.</summary>
    public static bool IsDatabase(string file)
    {
        Span<byte> header = stackalloc byte[16];
        using var stream = new FileStream(
            file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // A file shorter than 16 bytes is reported as not a database instead of throwing.
        return stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length
            && header.SequenceEqual("SQLite format 3\0"u8);
    }

    /// <summary>Returns an empty result for a passing store, otherwise the integrity check's
    /// diagnostics, or "no result" when the check reported nothing.</summary>
    public static IReadOnlyList<string> IntegrityProblems(string file)
    {
        var problems = new List<string>();
        try
        {
            using var connection = Open(file, SqliteOpenMode.ReadWrite);
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check;";
            using var reader = command.ExecuteReader();
            while (reader.Read()) problems.Add(reader.GetString(0));
        }
        catch (SqliteException error) when (error.SqliteErrorCode is 11 or 26)
        {
            return [error.Message];
        }
        return problems switch
        {
            ["ok"] => [],
            [] => ["no result"],
            _ => problems,
        };
    }

    /// <summary>Deletes every companion file WAL can leave around a retired store.</summary>
    public static void DeleteSet(string file)
    {
        // A missing companion is not an error, because File.Delete ignores absent files; a locked
        // one throws and stops the loop partway.
        foreach (var companion in Companions) File.Delete(file + companion);
    }

    private static SqliteConnection Open(string file, SqliteOpenMode mode)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Mode = mode,
            // Tool handles are not pooled, so their explicit close deterministically reaches
            // SQLite's close path; pooled sessions could keep evidence temporarily active.
            Pooling = false,
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }
}
