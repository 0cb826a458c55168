using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Sdk;

namespace Taldenix.Todo;

/// <summary>
/// One JSON file per agent, all access serialised per file inside this
/// process.
/// </summary>
public sealed class TodoStore : IDisposable
{
    /// <summary>
    /// Caps only tasks whose status is not "done", and only the "add" action checks it.
    /// </summary>
    private const int MaxActiveTasks = 25;

    /// <summary>
    /// One gate per file path, matched by PathContainment.LockKeyComparer. Entries are only removed
    /// in Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> locks =
        new(PathContainment.LockKeyComparer);

    public async Task<TodoDocument?> ReadAsync(
        string directory, Guid owner, CancellationToken token)
    {
        var path = PathFor(directory, owner);
        // GetOrAdd may run the factory more than once under a race, but every caller gets back the
        // single stored semaphore.
        var gate = locks.GetOrAdd(path, _ => new SemaphoreSlim(1));
        await gate.WaitAsync(token).ConfigureAwait(false);
        try { return await ReadFileAsync(path, token).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    public async Task<TodoDocument> InitializeAsync(
        string directory, TodoDocument seed, CancellationToken token)
    {
        var path = PathFor(directory, seed.OwnerId);
        var gate = locks.GetOrAdd(path, _ => new SemaphoreSlim(1));
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Read, and only when genuinely absent write the fully-formed
            // seed. A uniquely-named stage plus File.Move without overwrite
            // means an existing document is never replaced.
            var existing = await ReadFileAsync(path, token).ConfigureAwait(false);
            // Callers must use the returned document: an existing file wins over the seed.
            if (existing is not null) return existing;
            // If the file appears between the read and the move, File.Move without overwrite
            // throws instead of replacing it.
            await WriteAsync(path, seed, overwrite: false, token).ConfigureAwait(false);
            return seed;
        }
        finally { gate.Release(); }
    }

    public async Task<TodoResult> ApplyAsync(
        string directory, Guid owner, TodoRequest request, CancellationToken token)
    {
        var path = PathFor(directory, owner);
        var gate = locks.GetOrAdd(path, _ => new SemaphoreSlim(1));
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The null-forgiving read relies on InitializeAsync having created the file.
            var current = (await ReadFileAsync(path, token).ConfigureAwait(false))!;
            var tasks = current.Tasks;

            Guid[]? known = null;
            Guid[]? unknown = null;
            // Every action except "add" echoes the request's id back unchanged.
            Guid? id = request.Id;

            switch (request.Action)
            {
                case "add":
                    // The list is for work to do next, held small enough to
                    // carry as a whole plan.
                    if (tasks.Count(task => task.Status != "done") >= MaxActiveTasks)
                        throw new TodoException("list-full",
                            $"The list already has {MaxActiveTasks} tasks that are not done, so nothing was added. " +
                            "It holds only actionable, near-term work. Complete what is finished and remove what no longer applies, " +
                            "then add this if it is still work you are about to do. Notes, decisions and status belong on the ticket.");
                    id = Guid.NewGuid();
                    // The new task goes to the end as "open". Done tasks do not count toward the
                    // cap, so a list may hold more than 25 entries.
                    tasks = [.. tasks, new TodoItem(id.Value, request.Text!, "open", null, null)];
                    break;

                case "reorder":
                    // Strict: the list ships in order, so an agent that forgot
                    // a task must be corrected, not have it silently dropped.
                    var order = request.Order!;
                    // Together the three checks require a permutation. For current tasks A,B,C,
                    // the order A,A,B fails the distinct count and A,B,X fails the Except check.
                    if (order.Length != tasks.Length ||
                        order.Distinct().Count() != tasks.Length ||
                        order.Except(tasks.Select(task => task.Id)).Any())
                        throw new TodoException("invalid-order",
                            "order must name every current task exactly once.");
                    var byId = tasks.ToDictionary(task => task.Id);
                    // The lookup cannot miss because the checks above proved each id is present.
                    tasks = [.. order.Select(taskId => byId[taskId])];
                    break;

                case "clear-done":
                    tasks = [.. tasks.Where(task => task.Status != "done")];
                    break;

                case "remove":
                case "complete":
                    // These are the two ways a task leaves the live list, so
                    // both may name several at once. Ids that are already
                    // absent are ignored and reported. Removal vanishes;
                    // completion keeps the task, marked done.
                    var present = tasks.Select(task => task.Id).ToHashSet();
                    // Duplicate ids in the request collapse to one, and each id lands in exactly
                    // one of known or unknown.
                    known = request.Ids!.Distinct().Where(present.Contains).ToArray();
                    unknown = request.Ids!.Distinct().Where(taskId => !present.Contains(taskId)).ToArray();
                    tasks = request.Action == "remove"
                        ? [.. tasks.Where(task => !known.Contains(task.Id))]
                        : [.. tasks.Select(task => known.Contains(task.Id)
                            ? task with { Status = "done", BlockedReason = null, DoneTurn = current.Turn }
                            : task)];
                    break;

                case "list":
                    break;

                default:
                    // Edit, reopen, block and any other action are looked up by id first. A
                    // missing or null id therefore reports task-not-found before an unknown action
                    // is rejected.
                    var index = Array.FindIndex(tasks, task => task.Id == request.Id);
                    if (index < 0)
                        throw new TodoException("task-not-found", "The task does not exist in this list.");
                    var found = tasks[index];
                    var copy = tasks.ToList();
                    switch (request.Action)
                    {
                        case "edit":
                            copy[index] = found with { Text = request.Text! };
                            break;
                        case "reopen" when found.Status == "done":
                            // A reopened task is not ranked to the top: it
                            // returns after the last task that is not done.
                            copy.RemoveAt(index);
                            // With [A open, B done, C open, D done], reopening B removes it to
                            // give [A, C, D]. The last task that is not done is C at index 1, so B
                            // is inserted at index 2, giving [A, C, B, D].
                            copy.Insert(copy.FindLastIndex(other => other.Status != "done") + 1,
                                found with { Status = "open", BlockedReason = null, DoneTurn = null });
                            break;
                        // A reopen of a task that is not done keeps its position. Block overwrites
                        // the reason with request.Reason.
                        case "reopen":
                        case "block":
                            copy[index] = found with
                            {
                                Status = request.Action == "reopen" ? "open" : "blocked",
                                BlockedReason = request.Action == "block" ? request.Reason : null,
                            };
                            break;
                        default:
                            throw new TodoException("invalid-input", "Unknown action.");
                    }
                    tasks = copy.ToArray();
                    break;
            }

            // The record items compare by value, so an edit to identical text or a reorder into
            // the same order skips the write and reports no change.
            var changed = !current.Tasks.AsSpan().SequenceEqual(tasks);
            if (changed)
                await WriteAsync(path, current with { Tasks = tasks }, overwrite: true, token)
                    .ConfigureAwait(false);
            // Empty known or unknown arrays are returned as null.
            return new TodoResult(owner, changed, id, tasks,
                known is { Length: > 0 } ? known : null,
                unknown is { Length: > 0 } ? unknown : null);
        }
        finally { gate.Release(); }
    }

    public async Task<(TodoDocument Document, bool Changed)> AdvanceTurnAsync(
        string directory, Guid owner, CancellationToken token)
    {
        var path = PathFor(directory, owner);
        var gate = locks.GetOrAdd(path, _ => new SemaphoreSlim(1));
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var current = (await ReadFileAsync(path, token).ConfigureAwait(false))!;
            var turn = current.Turn + 1;
            // Completed work ships for two turns, then drops off.
            var tasks = current.Tasks
                .Where(task => task.Status != "done" || task.DoneTurn is null || turn - task.DoneTurn.Value < 2)
                .ToArray();
            var updated = current with { Tasks = tasks, Turn = turn };
            // The write always happens because Turn changed, while the returned flag reflects only
            // the task list.
            await WriteAsync(path, updated, overwrite: true, token).ConfigureAwait(false);
            return (updated, !tasks.AsSpan().SequenceEqual(current.Tasks));
        }
        finally { gate.Release(); }
    }

    private static string PathFor(string directory, Guid owner)
        => Path.Combine(Path.GetFullPath(directory), owner.ToString("D") + ".json");

    private static async Task<TodoDocument?> ReadFileAsync(string path, CancellationToken token)
    {
        FileStream stream;
        try
        {
            // Read sharing lets other readers open the file at the same time, and Delete sharing
            // lets it be removed or renamed while open.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete, 4096, useAsync: true);
        }
        catch (FileNotFoundException)
        {
            // Only a missing file counts as absent. A missing directory raises
            // DirectoryNotFoundException, which propagates.
            return null;
        }
        await using (stream.ConfigureAwait(false))
            return await JsonSerializer.DeserializeAsync<TodoDocument>(
                stream, TodoJson.Options, token).ConfigureAwait(false);
    }

    private static async Task WriteAsync(
        string path, TodoDocument document, bool overwrite, CancellationToken token)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(document, TodoJson.Options);
        // A fresh Guid gives every write its own staging name, and CreateNew refuses to reuse an
        // existing one.
        var stage = $"{path}.{Guid.NewGuid():N}.tmp";
        // The finally block removes the staging file when writing or moving fails. After a
        // successful move the stage is gone and File.Delete does nothing.
        try
        {
            await using (var stream = new FileStream(stage, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                await stream.WriteAsync(json, token).ConfigureAwait(false);
                await stream.FlushAsync(token).ConfigureAwait(false);
                // Forces the bytes to disk before the move makes them visible under the real name.
                stream.Flush(flushToDisk: true);
            }
            // Last point where cancellation can stop the write without touching the target file.
            token.ThrowIfCancellationRequested();
            File.Move(stage, path, overwrite);
        }
        finally { File.Delete(stage); }
    }

    public void Dispose()
    {
        // A call still waiting on or holding a gate would get ObjectDisposedException, so this
        // belongs after all calls finish.
        foreach (var gate in locks.Values) gate.Dispose();
        locks.Clear();
    }
}
