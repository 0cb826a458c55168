using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>
/// One probed entry of a composer drop, with its bytes opened lazily.
/// </summary>
/// <param name="Name">The user-visible name of the dropped entry.</param>
/// <param name="Size">
/// Its length in bytes, when the drag source reported one; otherwise null.
/// </param>
/// <param name="Folder">Whether the entry is a container rather than a file.</param>
/// <param name="Open">
/// Opens its content for reading, cancellable by the supplied token.
/// </param>
public sealed record DroppedFile(
    string Name,
    long? Size,
    bool Folder,
    Func<CancellationToken, Task<Stream>> Open)
{
    /// <summary>
    /// Describes the entries a composer drop carried.
    /// </summary>
    /// <remarks>
    /// Every entry's metadata is captured now and each file's bytes stay
    /// unopened until the drop is read.
    /// </remarks>
    /// <param name="items">The entries Avalonia delivered with the drop.</param>
    /// <returns>One descriptor per dropped entry, in the order delivered.</returns>
    public static async Task<IReadOnlyList<DroppedFile>> FromAsync(
        IEnumerable<Avalonia.Platform.Storage.IStorageItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        var files = new List<DroppedFile>();
        foreach (var item in items)
        {
            if (item is Avalonia.Platform.Storage.IStorageFile file)
            {
                var properties = await file.GetBasicPropertiesAsync();
                files.Add(new DroppedFile(
                    file.Name,
                    properties.Size is { } size ? (long)size : null,
                    Folder: false,
                    Open: async _ => await file.OpenReadAsync()));

                continue;
            }

            files.Add(new DroppedFile(
                item.Name,
                Size: null,
                Folder: true,
                Open: _ => throw new InvalidOperationException(
                    $"{item.Name} is a folder. Only files can be attached.")));
        }

        return files;
    }
}

/// <summary>
/// Attaches everything a composer drop carries to the selected session.
/// </summary>
/// <remarks>
/// Attachment reads every dropped file, so all of it is awaited off the UI
/// thread and the probing pass never waits at all: it only starts the read,
/// returning immediately like every other drag callback. Reads admit one
/// drop at a time, and files within a drop are read in order.
/// </remarks>
public sealed class ComposerDrops : IAsyncDisposable
{
    private readonly ConversationViews views;
    private readonly Func<Guid?> selected;
    private readonly Func<Guid, bool> owned;
    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly SemaphoreSlim reading = new(1, 1);
    private readonly List<Task> admitted = [];
    private bool disposed;

    /// <summary>
    /// Initializes the drop intake.
    /// </summary>
    public ComposerDrops(
        ConversationViews views,
        Func<Guid?> selected,
        Func<Guid, bool> owned)
    {
        this.views = views;
        this.selected = selected;
        this.owned = owned;
    }

    /// <summary>
    /// Every read this intake has admitted that has not finished.
    /// </summary>
    internal Task Idle
    {
        get
        {
            lock (gate)
            {
                return Task.WhenAll(admitted.ToArray());
            }
        }
    }

    /// <summary>
    /// Admits a composer drop and reads it to completion off the UI thread.
    /// </summary>
    /// <param name="files">The drop's entries, probed by the caller.</param>
    /// <returns>
    /// Null when the reads were admitted; otherwise the reason the drop
    /// attaches nothing, which the caller exposes as a visible notice
    /// because a drag destination has no caller to receive a failed task.
    /// </returns>
    public string? Dropped(IReadOnlyList<DroppedFile> files)
    {
        return Admit(files).Notice;
    }

    /// <summary>
    /// Returns the read task alongside the notice so in-assembly callers can await one specific
    /// drop; Dropped discards it.
    /// </summary>
    internal (string? Notice, Task Read) Admit(IReadOnlyList<DroppedFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        // The selected session is captured before the lock, so the drop targets whichever session
        // was selected when it arrived, not when its read starts.
        var session = selected();
        lock (gate)
        {
            // After disposal a drop is dropped silently with no notice, since the intake is
            // shutting down.
            if (disposed)
            {
                return (null, Task.CompletedTask);
            }

            if (session is not { } drop)
            {
                return ("Select a session to attach files to its prompt.",
                    Task.CompletedTask);
            }

            // ReadAsync yields before doing any work, so calling it under the lock only starts the
            // task and never runs a read while the gate is held.
            var read = ReadAsync(drop, files);
            admitted.Add(read);
            // The continuation removes the finished read so Idle and DisposeAsync only see reads
            // still running; it runs on the default scheduler so it never needs the UI thread.
            _ = read.ContinueWith(
                finished =>
                {
                    lock (gate)
                    {
                        admitted.Remove(finished);
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);

            return (null, read);
        }
    }

    private async Task ReadAsync(Guid session, IReadOnlyList<DroppedFile> files)
    {
        // Returning before any further work is what keeps the read off the
        // caller's thread: an async method that never awaits runs
        // synchronously and would block it.
        await Task.Yield();

        // One lifetime token covers both waiting for admission and every file read, so disposal
        // unwinds queued and running drops alike.
        var cancellationToken = lifetime.Token;
        try
        {
            await reading.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancelled before admission means the semaphore was never taken, so returning here
            // must skip the Release in the later finally.
            return;
        }

        try
        {
            // The session may have been closed or handed off while this drop waited its turn;
            // nothing is attached to a session no longer owned.
            if (!Current(session))
            {
                return;
            }

            // Clears the previous drop's refusal notice before reading, so a notice only ever
            // describes the latest drop.
            views.Refused(session, null);
            var refused = new List<string>();
            foreach (var file in files)
            {
                Attachment? accepted = null;
                try
                {
                    accepted = await ReadOneAsync(file, cancellationToken);
                }
                catch (Exception error) when (
                    error is InvalidOperationException or IOException
                        or UnauthorizedAccessException)
                {
                    // These are the expected refusals, raised with a user-facing message, so the
                    // message is shown as is.
                    refused.Add(error.Message);
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    // Rethrown only for the intake's own cancellation, so the whole drop stops; a
                    // cancellation from elsewhere falls to the next clause and refuses just this
                    // file.
                    throw;
                }
                catch (Exception error)
                {
                    Serilog.Log.Warning(
                        "A dropped file could not be read ({ErrorDetails})",
                        LiveDiagnostics.ExceptionText(error));
                    // Unexpected errors are logged and reduced to a generic line, keeping
                    // exception text out of the notice.
                    var name = string.IsNullOrWhiteSpace(file.Name)
                        ? "A dropped file"
                        : $"{file.Name}";
                    refused.Add($"{name} could not be read.");
                }

                // Checked after each file so a session lost mid-drop receives no further
                // attachments and no refusal notice.
                if (!Current(session))
                {
                    return;
                }

                if (accepted is not null)
                {
                    views.Attach(session, accepted);
                }
            }

            if (refused.Count > 0)
            {
                // All refusals of one drop are joined into a single notice, for example two
                // refused files give one line with both messages.
                views.Refused(session, string.Join(" ", refused));
            }
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            // The intake was disposed mid-drop.
        }
        finally
        {
            reading.Release();
        }
    }

    private static async Task<Attachment> ReadOneAsync(
        DroppedFile file,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(file.Name))
        {
            throw new InvalidOperationException("A dropped file has no name.");
        }

        if (file.Folder)
        {
            throw new InvalidOperationException(
                $"{file.Name} is a folder. Only files can be attached.");
        }

        // An advertised size is checked before opening, so an oversized file is refused without
        // reading any bytes.
        if (file.Size is { } length)
        {
            AttachmentReader.CheckLength(file.Name, length);
        }

        // The stream is disposed however the read ends, including cancellation and refusal.
        await using var data = await file.Open(cancellationToken);

        try
        {
            return await AttachmentReader.ReadAsync(
                file.Name,
                data,
                declaredLength: file.Size,
                path: null,
                cancellationToken);
        }
        catch (EndOfStreamException)
        {
            // The stream ended before its declared length arrived. That is
            // a read problem worth saying plainly rather than leaking a
            // stream error.
            throw new IOException(
                $"{file.Name} changed while it was read. Attach it again once it is saved.");
        }
    }

    /// <summary>
    /// Read outside the gate; a stale value only lets one more file attach before the token cancels
    /// the rest.
    /// </summary>
    private bool Current(Guid session) => !disposed && owned(session);

    /// <summary>
    /// Stops the intake and waits for its admitted reads to unwind.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task[] running;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            // Setting the flag under the gate means no read can be admitted after the snapshot
            // below, so the wait covers every admitted read.
            disposed = true;
            running = admitted.ToArray();
        }

        // Cancel before waiting, otherwise a read queued on the semaphore or blocked in a file
        // read would keep the wait from finishing.
        await lifetime.CancelAsync();
        try
        {
            await Task.WhenAll(running);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the expected way the drop unwound.
        }

        // Disposed only after every admitted read has unwound, since each one still uses the token
        // and releases the semaphore.
        lifetime.Dispose();
        reading.Dispose();
    }
}
