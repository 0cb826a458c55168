using System;
using System.Linq;

namespace Taldenix.Agent.Host.Core;

// Moves each feature's data stores to a new folder. A database is copied as a
// consistent snapshot rather than as a file, because a copied file can be torn from
// its -wal and -shm. Every other file is copied byte for byte and checked against its
// hash. A failure before the source folders are renamed aside leaves them intact.
internal sealed class DataStoreMoveException : System.Exception
{
    public DataStoreMoveException(string message, System.Exception inner = null) : base(message, inner)
    {
    }
}

/// <summary>
/// The copy is built beside the target under this suffix and only renamed into place by Commit, so
/// a half-finished copy never sits at the target's own name.
/// </summary>
internal static class DataStoreMove
{
    internal const string CopySuffix = ".moving";

    // Refuses unless every database in the folders is unused before the limit runs
    // out; a folder with no databases, or that is absent, has nothing open and passes.
    internal static void WaitUntilUnused(
        System.Collections.Generic.IReadOnlyList<Folder> folders,
        System.TimeSpan limit,
        System.Threading.CancellationToken cancellationToken)
    {
        var deadline = System.DateTime.UtcNow + limit;
        var databases = from folder in folders
                        where System.IO.Directory.Exists(folder.Source)
                        from file in System.IO.Directory.EnumerateFiles(folder.Source, "*", System.IO.SearchOption.AllDirectories)
                        where !IsDatabaseCompanion(file) && IsReadableFile(file) && DataStoreFiles.IsDatabase(file)
                        select file;
        foreach (var database in databases)
        {
            // Every database is waited on against one shared deadline, so the limit bounds the
            // whole wait, not each file. A file reported in use is polled every 250 ms.
            while (DataStoreFiles.IsInUse(database))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (System.DateTime.UtcNow >= deadline)
                {
                    throw new DataStoreMoveException(
                        "The database " + database + " is still open in another program, such as the Search MCP, so it cannot be moved.");
                }
                System.Threading.Thread.Sleep(250);
            }
        }
    }

    internal static long Size(System.Collections.Generic.IReadOnlyList<Folder> folders)
    {
        return (from folder in folders
                where System.IO.Directory.Exists(folder.Source)
                from file in new System.IO.DirectoryInfo(folder.Source).EnumerateFiles("*", System.IO.SearchOption.AllDirectories)
                where IsReadableFile(file.FullName)
                select file.Length).Sum();
    }

    // Only a regular file that is not a link counts. The link check comes first
    // because it never opens the file.
    private static bool IsReadableFile(string path)
    {
        return new System.IO.FileInfo(path).LinkTarget is null && Agent.Tools.RegularFile.Is(path);
    }

    // Overwriting a destination that other agent features already own would erase their
    // state, so a non-empty destination refuses rather than merging.
    internal static void Copy(
        System.Collections.Generic.IReadOnlyList<Folder> folders,
        System.IProgress<long> copied,
        System.Threading.CancellationToken cancellationToken)
    {
        foreach (var folder in folders)
        {
            if (System.IO.Directory.Exists(folder.Target) && System.IO.Directory.EnumerateFileSystemEntries(folder.Target).Any())
            {
                throw new DataStoreMoveException("The folder " + folder.Target + " already holds data. Choose an empty folder.");
            }
        }

        long done = 0;
        try
        {
            foreach (var folder in folders)
            {
                if (!System.IO.Directory.Exists(folder.Source))
                {
                    continue;
                }
                var temp = folder.Target + CopySuffix;
                if (System.IO.Directory.Exists(temp))
                {
                    // A copy left by an earlier attempt is removed first, because CopyFile opens
                    // every target with CreateNew and would fail on a file already there.
                    System.IO.Directory.Delete(temp, recursive: true);
                }
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(temp)!);
                // The running total is kept across folders, so progress reports the bytes done
                // over the whole move, not within one folder; done is only changed from this one
                // thread.
                CopyFolder(folder.Source, temp, bytes => copied?.Report(done += bytes), cancellationToken);
            }
        }
        // A copy that cannot finish leaves none of its copies behind; file system
        // and database failures are reported as a failed move.
        catch (System.Exception exception)
            when (exception is System.IO.IOException or System.UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            DeleteCopies(folders);
            throw Failure(exception);
        }
        catch
        {
            DeleteCopies(folders);
            throw;
        }
    }

    // The two renames are not atomic together; one that fails anyway must leave the move
    // undone and say so, rather than stranding a store at the new address only.
    internal static void Commit(System.Collections.Generic.IReadOnlyList<Folder> folders)
    {
        var moved = new System.Collections.Generic.List<Folder>();
        try
        {
            foreach (var folder in folders)
            {
                if (!System.IO.Directory.Exists(folder.Source))
                {
                    continue;
                }
                if (System.IO.Directory.Exists(folder.Target))
                {
                    // Copy refused any target that held entries, so this non-recursive delete only
                    // removes an empty folder and throws rather than erase data that appeared
                    // since.
                    System.IO.Directory.Delete(folder.Target);
                }
                var old = folder.Source + ".moved";
                // A leftover from an earlier move goes before the copy takes the target's name,
                // and read-only entries do not stop it, so a failure here leaves this folder as
                // the loop found it.
                DeleteMoved([folder.Source]);
                System.IO.Directory.Move(folder.Target + CopySuffix, folder.Target);
                try
                {
                    System.IO.Directory.Move(folder.Source, old);
                }
                catch
                {
                    // Putting the copy back under its suffix leaves this folder as it was before
                    // the loop reached it, so Undo and DeleteCopies below see it like every folder
                    // not yet moved.
                    System.IO.Directory.Move(folder.Target, folder.Target + CopySuffix);
                    throw;
                }
                moved.Add(folder);
            }
        }
        // The same translation as Copy.
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // Only folders whose source was renamed aside are undone; the rest still hold their
            // sources, and their copies are removed next.
            Undo(moved);
            DeleteCopies(folders);
            throw Failure(exception);
        }
    }

    internal static void Undo(System.Collections.Generic.IReadOnlyList<Folder> folders)
    {
        // Reverse order undoes the most recent rename first, the opposite of how Commit applied
        // them.
        foreach (var folder in System.Linq.Enumerable.Reverse(folders))
        {
            var old = folder.Source + ".moved";
            // A source that exists again is not overwritten; the renamed-aside folder is restored
            // only where nothing took its place.
            if (System.IO.Directory.Exists(old) && !System.IO.Directory.Exists(folder.Source))
            {
                System.IO.Directory.Move(old, folder.Source);
                if (System.IO.Directory.Exists(folder.Target))
                {
                    System.IO.Directory.Delete(folder.Target, recursive: true);
                }
            }
        }
    }

    // A read-only entry, such as a Git object file, would stop the recursive delete,
    // so every folder is made writable and every file's attributes are cleared first.
    internal static void DeleteMoved(System.Collections.Generic.IEnumerable<string> sources)
    {
        foreach (var source in sources)
        {
            var old = source + ".moved";
            if (!System.IO.Directory.Exists(old))
            {
                continue;
            }
            // The root itself is prepended because EnumerateDirectories lists only what lies below
            // it, and a read-only root would also stop the delete.
            foreach (var entry in System.IO.Directory.EnumerateDirectories(old, "*", System.IO.SearchOption.AllDirectories).Prepend(old))
            {
                FileModes.Current.Write(entry, System.IO.UnixFileMode.UserExecute | System.IO.UnixFileMode.UserWrite | System.IO.UnixFileMode.UserRead);
            }
            foreach (var file in System.IO.Directory.EnumerateFiles(old, "*", System.IO.SearchOption.AllDirectories))
            {
                System.IO.File.SetAttributes(file, System.IO.FileAttributes.Normal);
            }
            System.IO.Directory.Delete(old, recursive: true);
        }
    }

    private static void DeleteCopies(System.Collections.Generic.IReadOnlyList<Folder> folders)
    {
        foreach (var folder in folders)
        {
            var temp = folder.Target + CopySuffix;
            try
            {
                if (System.IO.Directory.Exists(temp))
                {
                    System.IO.Directory.Delete(temp, recursive: true);
                }
            }
            catch (System.Exception exception)
                when (exception is System.IO.IOException or System.UnauthorizedAccessException)
            {
                // Cleanup of a copy that already failed must not replace that failure.
            }
        }
    }

    private static void CopyFolder(string source, string target, System.Action<long> copied, System.Threading.CancellationToken cancellationToken)
    {
        System.IO.Directory.CreateDirectory(target);
        foreach (var entry in System.IO.Directory.EnumerateFileSystemEntries(source))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var destination = System.IO.Path.Combine(target, System.IO.Path.GetFileName(entry));
            // Checking for a folder first means a link to a folder is rebuilt as a folder link,
            // which some platforms treat differently from a file link.
            System.IO.FileSystemInfo info = System.IO.Directory.Exists(entry) ? new System.IO.DirectoryInfo(entry) : new System.IO.FileInfo(entry);
            var linkTarget = info.LinkTarget;
            // A link is recreated as a link with the same target, never followed, so a link
            // pointing outside the store does not pull foreign content into the copy.
            if (linkTarget is not null)
            {
                if (info is System.IO.DirectoryInfo)
                {
                    System.IO.Directory.CreateSymbolicLink(destination, linkTarget);
                }
                else
                {
                    System.IO.File.CreateSymbolicLink(destination, linkTarget);
                }
            }
            else if (info is System.IO.DirectoryInfo)
            {
                CopyFolder(entry, destination, copied, cancellationToken);
            }
            // A companion of a database in the same folder is covered by that
            // database's own copy; copied here it would be stale beside the new
            // file. A companion whose database is not there is an ordinary file,
            // and the move carries it.
            else if (!IsDatabaseCompanion(entry) && Agent.Tools.RegularFile.Is(entry))
            {
                CopyFile(entry, destination, copied);
            }
        }
        // After the contents: a folder mode that forbids writing would otherwise
        // fail the files written into it.
        FileModes.Current.Copy(source, target);
    }

    private static void CopyFile(string source, string target, System.Action<long> copied)
    {
        long length = new System.IO.FileInfo(source).Length;
        if (DataStoreFiles.IsDatabase(source))
        {
            // A database is copied as a consistent snapshot; one that is busy or
            // locked belongs to another program, and the move refuses.
            try
            {
                DataStoreFiles.CopyUnused(source, target);
            }
            catch (Microsoft.Data.Sqlite.SqliteException exception)
                when (exception.SqliteErrorCode is 5 or 6)
            {
                throw new DataStoreMoveException(
                    "The database " + source + " is open in another program, so it cannot be moved.", exception);
            }
            // Only the first problem reaches the message; an empty or null list passes.
            var problems = DataStoreFiles.IntegrityProblems(target);
            if (problems is { Count: > 0 })
            {
                throw new DataStoreMoveException("The copy of the database " + source + " failed its integrity check: " + problems[0]);
            }
        }
        else
        {
            byte[] expected;
            using (var input = new System.IO.FileStream(source, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            using (var output = new System.IO.FileStream(target, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write))
            using (var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256))
            {
                var buffer = new byte[1024 * 1024];
                int read;
                while ((read = input.Read(buffer)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    output.Write(buffer, 0, read);
                }
                expected = hash.GetHashAndReset();
            }
            byte[] copiedHash;
            using (var output = new System.IO.FileStream(target, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                // The copy is hashed again from disk, not from the buffer, so a write that the
                // file system lost or altered is caught.
                copiedHash = System.Security.Cryptography.SHA256.HashData(output);
            }
            // The length alone cannot catch torn content that kept its byte count.
            if (!System.MemoryExtensions.AsSpan(copiedHash).SequenceEqual(expected) || new System.IO.FileInfo(target).Length != length)
            {
                throw new DataStoreMoveException("The copy of " + source + " does not match the original.");
            }
        }

        // Only after the content is whole: a mode that forbids writing would
        // otherwise fail every byte written after it.
        FileModes.Current.Copy(source, target);
        // Progress counts the source's length as measured before the copy, including for a
        // database, whose snapshot may differ in size.
        copied(length);
    }

    private static bool IsDatabaseCompanion(string file)
    {
        foreach (var companion in DataStoreFiles.Companions)
        {
            // An empty companion suffix is skipped, since every path ends with it and would strip
            // nothing. The first matching suffix decides, even if its database is absent.
            if (companion.Length > 0 && file.EndsWith(companion, System.StringComparison.Ordinal))
            {
                var database = file[..^companion.Length];
                // Example: "notes.db-wal" is a companion only while "notes.db" exists and is a
                // database; otherwise it is copied as a plain file.
                return System.IO.File.Exists(database) && DataStoreFiles.IsDatabase(database);
            }
        }
        return false;
    }

    private static DataStoreMoveException Failure(System.Exception error)
    {
        // The original message is kept and the exception carried as inner, so callers catch one
        // type while the cause stays reachable.
        return new DataStoreMoveException(error.Message, error);
    }

    // InWorkingFolder marks a store kept under the project's working folder
    // (<folder>/.agent-ds/data-store/<id>) rather than under the config root.
    internal sealed record Folder(string Source, string Target, bool InWorkingFolder = false);
}
