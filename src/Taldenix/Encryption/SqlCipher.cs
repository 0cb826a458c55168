using System;
using System.Data.Common;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using NativeLibrary = System.Runtime.InteropServices.NativeLibrary;

namespace Taldenix.Encryption;

/// <summary>
/// Process-wide selection of the SQLCipher library behind Microsoft.Data.Sqlite.
///
/// SQLitePCLRaw's provider is global and set once: a connection to a database another
/// connection already opened reuses the same native library, so the encryption epoch has to
/// start before any connection exists and has to agree with itself thereafter. Initialize is that
/// epoch boundary; everything else here refuses to work before it and after a conflicting one.
/// </summary>
public static class SqlCipher
{
    /// <summary>
    /// Guards loadedPath, so concurrent Initialize calls cannot each install a provider.
    /// </summary>
    private static readonly Lock Gate = new();
    private static string? loadedPath;

    /// <summary>Absolute path of the loaded library, or <c>null</c> before <see cref="Initialize"/>.</summary>
    public static string? LibraryPath
    {
        get { using (Gate.EnterScope()) { return loadedPath; } }
    }

    /// <summary>The loaded library's <c>cipher_version</c>, read over an in-memory database.</summary>
    public static string Version
    {
        get
        {
            using var connection = new SqliteConnection("Data Source=:memory:;Pooling=False");
            connection.Open();
            return RequireCipher(connection, ":memory:");
        }
    }

    /// <summary>
    /// Load SQLCipher from an explicit path and use it for this process.
    ///
    /// The library is never picked up by file name: the caller names the path it is loaded from.
    /// </summary>
    /// <exception cref="EncryptionException">No library at that path, or one that is not SQLCipher.</exception>
    /// <exception cref="InvalidOperationException">A different library was already loaded this process.</exception>
    public static void Initialize(string libraryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(libraryPath);
        var full = Path.GetFullPath(libraryPath);

        using (Gate.EnterScope())
        {
            // Calling again with the same full path does nothing. A different path throws, because
            // the provider cannot be swapped once set.
            if (loadedPath is not null)
            {
                // The comparison is ordinal, so two spellings of the same file that differ only in
                // case count as different libraries.
                if (string.Equals(loadedPath, full, StringComparison.Ordinal))
                {
                    return;
                }
                throw new InvalidOperationException($"SQLCipher is already loaded from '{loadedPath}'.");
            }

            if (!File.Exists(full))
            {
                throw new EncryptionException(
                    EncryptionFailure.SqlCipherUnavailable,
                    $"The SQLCipher library '{full}' does not exist.");
            }

            // SqliteConnection's static constructor sets SQLitePCLRaw's default provider. Running it
            // now means the provider set below replaces that default instead of being replaced by it.
            RuntimeHelpers.RunClassConstructor(typeof(SqliteConnection).TypeHandle);

            // NativeLibrary.Load throws if the file is not a loadable library.
            var handle = NativeLibrary.Load(full);
            // The dynamic provider resolves every sqlite3 function from this one handle, never by
            // searching for a library name.
            SQLite3Provider_dynamic_cdecl.Setup("sqlcipher", new NativeExports(handle));
            raw.SetProvider(new SQLite3Provider_dynamic_cdecl());
            loadedPath = full;
        }

        // Prove the library is SQLCipher and not some other SQLite this path happens to point at.
        _ = Version;
    }

    /// <summary>
    /// Returns the cipher version. database only names the database in the error message.
    /// </summary>
    internal static string RequireCipher(SqliteConnection connection, string database)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA cipher_version;";

        // cipher_version is empty in a build without the extension, and NULL — not an error —
        // on a provider that does not implement it. Both are the same answer: no SQLCipher.
        if (command.ExecuteScalar() is string version && version.Length > 0)
        {
            return version;
        }

        throw new EncryptionException(
            EncryptionFailure.SqlCipherUnavailable,
            $"Database '{database}' was opened by a SQLite build without SQLCipher. " +
            "Call SqlCipher.Initialize before any SQLite use.");
    }

    private sealed class NativeExports(IntPtr handle) : IGetFunctionPointer
    {
        /// <summary>
        /// A missing export gives IntPtr.Zero rather than throwing, so each function is resolved
        /// one by one.
        /// </summary>
        public IntPtr GetFunctionPointer(string name) =>
            NativeLibrary.TryGetExport(handle, name, out var pointer) ? pointer : IntPtr.Zero;
    }
}
