using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Taldenix.Encryption;

/// <summary>
/// A SQLite database this machine's master key protects, opened with SQLCipher and its raw key.
/// </summary>
public sealed class SqlCipherDatabase : IDisposable
{
    /// <summary>
    /// The fixed 16 bytes that begin every plaintext SQLite file.
    /// </summary>
    private static readonly byte[] PlainHeader = "SQLite format 3\0"u8.ToArray();

    /// <summary>SQLite's <c>SQLITE_NOTADB</c>: the handle is not a database, which is how a
    /// wrong key presents after <c>sqlite3_key</c>.</summary>
    private const int NotADatabase = 26;

    private readonly string connectionString;
    private readonly byte[] keyMaterial;
    /// <summary>
    /// Connections handed out by Open and not yet closed. The byte value carries no meaning; the
    /// dictionary is used only as a concurrent set.
    /// </summary>
    private readonly ConcurrentDictionary<SqliteConnection, byte> open = new();
    private readonly Lock gate = new();
    private bool disposed;

    public SqlCipherDatabase(string path, StoreKey key, SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(key);

        Path = System.IO.Path.GetFullPath(path);
        StoreId = key.StoreId;
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path,
            Mode = mode,
            Pooling = false,
        }.ToString();

        // This instance keeps its own copy of the key, which Dispose zeroes.
        keyMaterial = RawKeyBytes(key);
    }

    /// <summary>The database file.</summary>
    public string Path { get; }

    /// <summary>The store whose key opens this database.</summary>
    public string StoreId { get; }

    /// <summary>
    /// Whether a file is one of this project's encrypted databases.
    ///
    /// A SQLCipher file has no plaintext SQLite header, so anything that starts with that header
    /// is a cleartext database.
    /// </summary>
    public static bool IsEncrypted(string path)
    {
        var file = new FileInfo(path);
        // A missing or empty file counts as not encrypted, so OpenPlain can still create it.
        if (!file.Exists || file.Length == 0)
        {
            return false;
        }

        Span<byte> header = stackalloc byte[PlainHeader.Length];
        using var stream = file.OpenRead();
        // A file shorter than 16 bytes, or one without the plain header, counts as encrypted.
        return stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length ||
            !header.SequenceEqual(PlainHeader);
    }

    /// <summary>Open a cleartext database — the one form a conversion or an allowlisted legacy row needs.</summary>
    /// <exception cref="EncryptionException"><paramref name="path"/> is encrypted and no key was supplied.</exception>
    public static SqliteConnection OpenPlain(
        string path,
        SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate,
        bool pooling = true)
    {
        // This stops a plain connection from touching an encrypted file, which would fail later in
        // a way that is harder to read.
        if (IsEncrypted(path))
        {
            throw new EncryptionException(
                EncryptionFailure.KeyRequired,
                $"Database '{System.IO.Path.GetFileName(path)}' is encrypted and no key was supplied.");
        }

        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = pooling,
        }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Open a connection with this database's key applied.
    ///
    /// The <c>Password</c> connection-string property is avoided: it is parsed with its own quoting
    /// rules and the store key is a 256-bit hex string. <c>sqlite3_key</c> takes the bytes directly,
    /// which is the documented way to supply a key that did not come out of a passphrase.
    /// </summary>
    /// <exception cref="EncryptionException">
    /// SQLCipher is not the library behind Microsoft.Data.Sqlite, or the key is wrong.
    /// </exception>
    public SqliteConnection Open()
    {
        // Pooling is off in the connection string, so each open gets a fresh handle, and that
        // handle must be keyed before first use.
        var connection = new SqliteConnection(connectionString);
        try
        {
            connection.Open();

            // A plaintext (or wrong-key) database still "opens"; the error only appears on the
            // first real use of the connection. Verify up front so a bad key fails here.
            SqlCipher.RequireCipher(connection, StoreId);

            using (gate.EnterScope())
            {
                ObjectDisposedException.ThrowIf(disposed, this);

                // Keyed inside the lock so Dispose cannot zero the array mid-call: a connection
                // opened just after disposal would otherwise be keyed with a zeroed key.
                var result = raw.sqlite3_key(connection.Handle, keyMaterial);
                if (result != 0)
                {
                    throw new EncryptionException(
                        EncryptionFailure.SqlCipherUnavailable,
                        $"SQLCipher refused the key for store '{StoreId}' (result {result}).");
                }
            }

            // Verify runs after keying, because a wrong key only shows on the first read.
            Verify(connection, StoreId);
            Track(connection);
            return connection;
        }
        catch (SqliteException error) when (error.SqliteErrorCode == NotADatabase)
        {
            connection.Dispose();
            throw Rejected(StoreId, error);
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Close every connection this instance opened that is still open.
    /// </summary>
    public void Lock()
    {
        // ConcurrentDictionary allows the removal during enumeration. The StateChange handler
        // would also try to remove the same entry, which does no harm.
        foreach (var connection in open.Keys)
        {
            open.TryRemove(connection, out _);
            connection.Close();
        }
    }

    /// <summary>Lock the database and destroy its copy of the key.</summary>
    public void Dispose()
    {
        using (gate.EnterScope())
        {
            if (disposed)
            {
                return;
            }
            // disposed is set under the lock, so Open's check and the key call see either the
            // whole key or a closed instance.
            disposed = true;
            CryptographicOperations.ZeroMemory(keyMaterial);
        }
        Lock();
    }

    /// <summary>
    /// Prove the key, not merely the library, is right.
    ///
    /// A SQLCipher key that does not match the file's codec parameters is accepted silently:
    /// the first real query fails with <c>SQLITE_NOTADB</c>. That outcome is the same as a
    /// plaintext database, so it is the most natural way to lose data, and it is reported here as
    /// a rejected key rather than surfacing later as an unrelated schema error.
    /// </summary>
    internal static void Verify(SqliteConnection connection, string storeId)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT count(*) FROM sqlite_master;";
            command.ExecuteScalar();
        }
        catch (SqliteException error) when (error.SqliteErrorCode == NotADatabase)
        {
            throw Rejected(storeId, error);
        }
    }

    /// <summary>The store key in the <c>x'&lt;hex&gt;'</c> form <c>PRAGMA key</c> accepts.</summary>
    /// <remarks>ASCII bytes, which is what <c>sqlite3_key_v2</c> expects as <c>const void*</c>.</remarks>
    internal static byte[] RawKeyBytes(StoreKey key) =>
        Encoding.ASCII.GetBytes("x'" + Convert.ToHexString(key.Bytes) + "'");

    private void Track(SqliteConnection connection)
    {
        open[connection] = 0;
        // The entry drops out whenever the connection closes, whether Lock closes it or the caller
        // does.
        connection.StateChange += (_, change) =>
        {
            if (change.CurrentState == System.Data.ConnectionState.Closed)
            {
                open.TryRemove(connection, out var _);
            }
        };
    }

    private static EncryptionException Rejected(string storeId, Exception error) =>
        new(
            EncryptionFailure.KeyRejected,
            $"The key for store '{storeId}' does not open its database.",
            error);
}
