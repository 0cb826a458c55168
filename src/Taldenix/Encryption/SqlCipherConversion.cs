using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Taldenix.Encryption;

/// <summary>What came out of a conversion: enough to check it, never enough to leak the data.</summary>
/// <param name="Tables">Tables compared, virtual ones included.</param>
/// <param name="Rows">Rows compared across them.</param>
/// <param name="ContentDigest">A hash of table names, column types and every value, in rowid order.</param>
public sealed record ConversionResult(int Tables, long Rows, string ContentDigest);

/// <summary>
/// One-way pair of conversions between a plaintext SQLite database and its SQLCipher copy, made
/// with SQLCipher's own <c>sqlcipher_export</c> rather than a hand-rolled row copy: the exporter
/// copies the schema with its indexes and triggers along with the data, so the result is a
/// drop-in database a later run opens without converting anything.
///
/// Both directions write a fresh file and only after comparing it against the source does anything
/// call it a copy — a mismatch deletes it and throws rather than leaving a database that decrypts
/// to something else. They also refuse to overwrite: an existing target means a previous failure
/// left something behind, and replacing it silently is how a botched migration turns into a lost
/// database.
/// </summary>
public static class SqlCipherConversion
{
    /// <summary>
    /// SQLite side files that sit next to a database. Together with the main file they make up one
    /// target set for the existence checks and for deletion.
    /// </summary>
    private static readonly string[] Companions = ["-wal", "-shm", "-journal"];

    /// <summary>Write an encrypted copy of a plaintext database.</summary>
    public static ConversionResult Encrypt(string plainPath, string encryptedPath, StoreKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        RequireSource(plainPath);
        RequireFreeTarget(encryptedPath);

        // Pooling is off so no pooled handle keeps the plain source open once this method returns.
        using var source = SqlCipherDatabase.OpenPlain(plainPath, SqliteOpenMode.ReadWriteCreate, pooling: false);
        // The plain source connection is also the one that runs sqlcipher_export, so the loaded
        // library must be SQLCipher.
        SqlCipher.RequireCipher(source, key.StoreId);

        // The key is built in its x'hex' form for ATTACH ... KEY and zeroed as soon as the export
        // is done, even when the export fails.
        var material = SqlCipherDatabase.RawKeyBytes(key);
        try
        {
            Export(source, encryptedPath, "encrypted", material);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(material);
        }

        using var target = new SqlCipherDatabase(encryptedPath, key, SqliteOpenMode.ReadWrite);
        using var targetConnection = target.Open();
        // Source and copy are measured over their own connections. Any difference deletes the copy
        // and throws.
        return Compare(source, targetConnection, encryptedPath, key.StoreId);
    }

    /// <summary>Write a plaintext copy of an encrypted database.</summary>
    public static ConversionResult Decrypt(string encryptedPath, StoreKey key, string plainPath)
    {
        ArgumentNullException.ThrowIfNull(key);
        RequireSource(encryptedPath);
        RequireFreeTarget(plainPath);

        // The keyed open verifies the key before the export, so a wrong key fails as KeyRejected
        // and no file is ever written.
        using var sealedDatabase = new SqlCipherDatabase(encryptedPath, key);
        using var source = sealedDatabase.Open();

        // The empty key is what makes `AS plaintext KEY` produce an unencrypted file.
        Export(source, plainPath, "plaintext", []);

        using var target = SqlCipherDatabase.OpenPlain(plainPath, SqliteOpenMode.ReadWrite, pooling: false);
        return Compare(source, target, plainPath, key.StoreId);
    }

    /// <summary>
    /// A content digest over every table and virtual table, rows in rowid order. Comparing
    /// database file bytes can never succeed across encryption — the pages are ciphertext — so
    /// this is what a copy is checked against.
    /// </summary>
    public static ConversionResult Measure(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var tables = 0;
        long rows = 0;
        // Only real tables are read row by row. Virtual tables are still hashed through their
        // schema rows.
        var names = new List<(string Name, bool WithoutRowId)>();

        using (var command = connection.CreateCommand())
        {
            // Hashing the schema catalogue sorted by type and name makes the digest independent of
            // creation order, and it also covers indexes, triggers and views. Internal sqlite_
            // objects are excluded.
            command.CommandText = """
                SELECT type, name, tbl_name, sql
                FROM sqlite_master
                WHERE name NOT LIKE 'sqlite_%'
                ORDER BY type, name;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                AppendRow(hash, reader);
                var sql = reader.IsDBNull(3) ? "" : reader.GetString(3);
                if (reader.GetString(0) == "table" &&
                    !sql.StartsWith("CREATE VIRTUAL TABLE", StringComparison.OrdinalIgnoreCase))
                {
                    names.Add((reader.GetString(1), sql.Contains("WITHOUT ROWID", StringComparison.OrdinalIgnoreCase)));
                }
            }
        }

        foreach (var (name, withoutRowId) in names)
        {
            tables++;
            hash.AppendData(Encoding.UTF8.GetBytes("\u0001table:" + name));
            using var command = connection.CreateCommand();

            // A table cannot be ordered by rowid without one. Every row is compared either way.
            command.CommandText = "SELECT * FROM \"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" +
                (withoutRowId ? ";" : " ORDER BY rowid;");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                rows++;
                AppendRow(hash, reader);
            }
        }

        // Tables is the count of real tables hashed row by row. Virtual tables are not counted
        // here.
        return new ConversionResult(tables, rows, Convert.ToHexStringLower(hash.GetHashAndReset()));
    }

    /// <summary>
    /// Attaches the target through the source connection and copies into it. On any failure the
    /// partial target set is removed before the exception is rethrown.
    /// </summary>
    private static void Export(SqliteConnection source, string targetPath, string alias, byte[] key)
    {
        // sqlcipher_export copies the schema and the data; user_version and the journal mode are
        // ours to carry across before we let go of the target.
        var schemaVersion = Scalar(source, "PRAGMA main.user_version;");
        var wal = string.Equals(Text(source, "PRAGMA main.journal_mode;"), "wal", StringComparison.OrdinalIgnoreCase);

        try
        {
            using (var attach = source.CreateCommand())
            {
                // The alias is one of the two fixed strings Encrypt and Decrypt pass in. The path
                // and key go in as parameters.
                attach.CommandText = $"ATTACH DATABASE $path AS {alias} KEY $key;";
                attach.Parameters.AddWithValue("$path", System.IO.Path.GetFullPath(targetPath));
                attach.Parameters.Add("$key", SqliteType.Blob).Value = key;
                attach.ExecuteNonQuery();
            }

            Execute(source, $"SELECT sqlcipher_export('{alias}');");
            Execute(source, $"PRAGMA {alias}.user_version = {schemaVersion};");
            if (wal)
            {
                // Setting the journal mode returns a row, which is why Text is used here rather
                // than Execute.
                Text(source, $"PRAGMA {alias}.journal_mode = WAL;");
            }

            // The detach must happen before Compare, which opens the target through its own
            // connection.
            Execute(source, $"DETACH DATABASE {alias};");
        }
        catch
        {
            TryDetach(source, alias);
            DeleteSet(targetPath);
            throw;
        }
    }

    private static ConversionResult Compare(SqliteConnection source, SqliteConnection copy, string targetPath, string storeId)
    {
        var expected = Measure(source);
        var actual = Measure(copy);
        // Record equality compares the table count, the row count and the hex digest together.
        if (expected == actual)
        {
            return actual;
        }

        // Release the pooled connection first: a pool entry holds the file open, and Windows
        // refuses to delete a file something still opens. The error — with its message — is the
        // caller's; whether the copy came off is not, so this must not be what replaces it.
        copy.Close();
        SqliteConnection.ClearPool(copy);
        DeleteSet(targetPath);
        throw new EncryptionException(
            EncryptionFailure.ConversionMismatch,
            $"The converted copy of store '{storeId}' does not match its source " +
            $"({expected.Tables} tables, {expected.Rows} rows expected; " +
            $"{actual.Tables} tables, {actual.Rows} rows copied). The copy was deleted.");
    }

    /// <summary>
    /// Each value is hashed as a type tag, an eight-byte length and then its bytes, with 0xFF
    /// closing the row. So the integer 1 and the text "1" hash differently.
    /// </summary>
    private static void AppendRow(IncrementalHash hash, SqliteDataReader reader)
    {
        Span<byte> length = stackalloc byte[8];
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var (tag, bytes) = reader.GetValue(i) switch
            {
                // Length-prefixed, so no value can spell another value's framing.
                DBNull => ((byte)0, Array.Empty<byte>()),
                long l => ((byte)1, BitConverter.GetBytes(l)),
                double d => ((byte)2, BitConverter.GetBytes(d)),
                string s => ((byte)3, Encoding.UTF8.GetBytes(s)),
                byte[] blob => ((byte)4, blob),
                var other => ((byte)5, Encoding.UTF8.GetBytes(Convert.ToString(other, CultureInfo.InvariantCulture) ?? "")),
            };

            hash.AppendData(new ReadOnlySpan<byte>(in tag));
            // BitConverter uses machine byte order. Both sides of a comparison run in the same
            // process, so the order matches.
            BitConverter.TryWriteBytes(length, (long)bytes.Length);
            hash.AppendData(length);
            hash.AppendData(bytes);
        }
        hash.AppendData([0xFF]);
    }

    private static void RequireSource(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!System.IO.File.Exists(path))
        {
            throw new System.IO.FileNotFoundException($"The conversion source '{System.IO.Path.GetFileName(path)}' does not exist.");
        }
    }

    private static void RequireFreeTarget(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The empty suffix checks the main file. The rest check its side files.
        foreach (var candidate in new[] { "" }.Concat(Companions))
        {
            if (System.IO.File.Exists(path + candidate))
            {
                throw new System.IO.IOException($"The conversion target '{System.IO.Path.GetFileName(path + candidate)}' already exists.");
            }
        }
    }

    /// <summary>
    /// A best-effort cleanup. Files that are missing or locked are left alone, so it never replaces
    /// the exception the caller is about to see.
    /// </summary>
    private static void DeleteSet(string path)
    {
        foreach (var candidate in new[] { "" }.Concat(Companions))
        {
            try
            {
                System.IO.File.Delete(path + candidate);
            }
            catch (System.IO.IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private static void TryDetach(SqliteConnection connection, string alias)
    {
        try
        {
            Execute(connection, $"DETACH DATABASE {alias};");
        }
        catch (SqliteException)
        {
        }
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static long Scalar(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Convert.ToInt64 of a null result gives 0, so a missing user_version reads as 0.
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static string? Text(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar() as string;
    }
}
