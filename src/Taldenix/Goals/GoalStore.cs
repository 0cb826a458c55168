using System.Collections.Concurrent;
using System.Text.Json;
using Taldenix.Agent.Sdk;
namespace Taldenix.Goals;
// One JSON file per owner under the plugin's data directory (section 3.1),
// serialised with the write-then-atomic-replace idiom of section 9.
// Mutation is serialised per owner file; a corrupt or half-written file
// throws rather than being mistaken for "no goal". The instance is owned by
// the GoalCoordinator and disposed with it.
internal sealed class GoalStore : IDisposable
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> locks =
        new(PathContainment.LockKeyComparer);
    public static Task<GoalRecord?> ReadAsync(string directory, Guid owner,
        CancellationToken token)
        => ReadFileAsync(PathFor(directory, owner), token);
    // Owners with a stored record, for the one-goal diagnostic (section 7.3).
    // File names that do not parse as owner identifiers are not goals.
    public static IReadOnlyList<Guid> Owners(string directory)
    {
        if (!Directory.Exists(directory)) return Array.Empty<Guid>();
        // Guid.Empty is the rejection marker here, so a file literally named with the all-zero
        // identifier is not listed either.
        return [.. Directory.EnumerateFiles(directory, "*.json")
            .Select(path => Guid.TryParseExact(Path.GetFileNameWithoutExtension(path),
                "D", out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)];
    }
    // One locked transaction: the decision and the commit it describes see
    // the same record, and the decision is taken before anything is
    // written, so a change that rejects commits nothing. The change names
    // whether to write, the record that replaces the stored one -- null
    // deletes it -- and what the caller gets back. A change that does not
    // write commits nothing. A write that cannot complete commits nothing:
    // the stage is removed and the last complete file stays intact.
    public async Task<T> ChangeAsync<T>(string directory, Guid owner,
        Func<GoalRecord?, ValueTask<GoalStoreChange<T>>> change, CancellationToken token)
    {
        var path = PathFor(directory, owner);
        // One semaphore per resolved path, never removed until Dispose, so every change to the
        // same owner file queues on the same gate.
        var gate = locks.GetOrAdd(path, _ => new SemaphoreSlim(1));
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var current = await ReadFileAsync(path, token).ConfigureAwait(false);
            // The change runs inside the gate and sees the record as it was just read, so its
            // decision cannot race another writer of this owner.
            var outcome = await change(current).ConfigureAwait(false);
            if (outcome.Write)
            {
                // File.Delete does not throw when the file is already gone, so deleting an absent
                // record is a no-op.
                if (outcome.Next is null) File.Delete(path);
                else await WriteAsync(path, outcome.Next, token).ConfigureAwait(false);
            }
            // Committed runs only after the delete or replace succeeded; if persistence throws, it
            // is skipped and the gate still releases.
            outcome.Committed?.Invoke();
            return outcome.Result;
        }
        finally
        {
            gate.Release();
        }
    }
    public void Dispose()
    {
        foreach (var gate in locks.Values) gate.Dispose();
        locks.Clear();
    }
    private static string PathFor(string directory, Guid owner) =>
        Path.Combine(Path.GetFullPath(directory), owner.ToString("D") + ".json");
    private static async Task<GoalRecord?> ReadFileAsync(string path, CancellationToken token)
    {
        FileStream stream;
        try
        {
            // FileShare.Delete lets a concurrent replace or delete proceed while a reader still
            // holds the old file open.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete, 4096, useAsync: true);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        await using (stream.ConfigureAwait(false))
        {
            try
            {
                // A file holding the JSON literal null deserialises to null and reads as no goal,
                // unlike a truncated file, which throws.
                return await JsonSerializer.DeserializeAsync<GoalRecord>(stream,
                    GoalJson.Options, token).ConfigureAwait(false);
            }
            catch (JsonException failure)
            {
                throw new InvalidDataException("The goal file " + path +
                    " does not parse: " + failure.Message, failure);
            }
        }
    }
    private static async Task WriteAsync(string path, GoalRecord record, CancellationToken token)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(record, GoalJson.Options);
        // A fresh random suffix per write keeps two stages from colliding, and CreateNew refuses
        // to overwrite an existing one.
        var stage = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var stream = new FileStream(stage, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, useAsync: true);
            await using (stream.ConfigureAwait(false))
            {
                await stream.WriteAsync(bytes, token).ConfigureAwait(false);
                await stream.FlushAsync(token).ConfigureAwait(false);
                // The flush to disk comes before the move so the replacement never points at bytes
                // still only in the OS cache.
                stream.Flush(flushToDisk: true);
            }
            // A cancellation during the write refuses the commit even
            // though the bytes are on disk.
            token.ThrowIfCancellationRequested();
            // Overwriting in one move means a reader sees either the old complete file or the new
            // one, never a partial write.
            File.Move(stage, path, overwrite: true);
        }
        finally
        {
            // Runs on success as well; after the move the stage no longer exists and File.Delete
            // ignores the missing file.
            File.Delete(stage);
        }
    }
}
