namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Durably writes a complete file image without exposing a partial file at its
/// final path. Each write has a unique sibling staging file, so concurrent
/// replacement attempts can never consume another writer's bytes; the final
/// filesystem move is the sole commit point. The source is staged rather than
/// renamed because workspace tools preserve only that copied image in their undo
/// snapshots.
/// </summary>
/// <remarks>
/// This is file durability, not a cross-store transaction. Callers
/// own that the published file's meaning does not depend on state outside it;
/// per-key index operations belong in the persistence layer, and staged
/// host-upgrade continuation is <see cref="AtomicFileSlot{T}"/> over published
/// manifests. Do not route SQLite persistence or the slot through here.
/// </remarks>
public static class AtomicFile
{
    /// <summary>
    /// Delays grow linearly with the attempt number: 10, 20 and 30 ms between the four moves, about
    /// 60 ms in all before the last failure propagates.
    /// </summary>
    private static readonly TimeSpan ReplaceRetryDelay = TimeSpan.FromMilliseconds(10);
    private const int ReplaceAttempts = 4;

    /// <summary>Atomically replaces <paramref name="path"/> with <paramref name="content"/> as text.</summary>
    public static Task WriteAsync(
        string path,
        string content,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Bytes are UTF-8 without a byte-order mark, and the text overload always overwrites.
        return WriteAsync(path, System.Text.Encoding.UTF8.GetBytes(content).AsMemory(), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Atomically replaces <paramref name="path"/> with the exact buffer supplied.
    /// Overwrite replacement uses a retry-safe Move primitive; the existing file
    /// remains in place if the rename itself does not commit.
    /// </summary>
    public static async Task WriteAsync(
        string path,
        ReadOnlyMemory<byte> content,
        bool overwrite = true,
        Func<CancellationToken, ValueTask>? beforeCommit = null,
        CancellationToken cancellationToken = default)
    {
        // The buffer is copied once so the stream cannot observe later changes to caller-owned
        // memory.
        await using var source = new MemoryStream(content.ToArray(), writable: false);
        await WriteAsync(path, source, overwrite, beforeCommit, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Atomically replaces <paramref name="path"/> with one mode and image. Executable text,
    /// scripts, and signal marks become visible together rather than as an ordinary file
    /// followed by a chmod.
    /// </summary>
    public static async Task WriteAsync(
        string path,
        ReadOnlyMemory<byte> content,
        UnixFileMode? fileMode,
        bool overwrite,
        Func<CancellationToken, ValueTask>? beforeCommit,
        CancellationToken cancellationToken)
    {
        await using var source = new MemoryStream(content.ToArray(), writable: false);
        await WriteCoreAsync(path, source, overwrite, fileMode, beforeCommit, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Atomically replaces <paramref name="path"/> with a complete stream. A failed
    /// copy or stream error leaves any pre-existing file untouched because the
    /// image is first staged outside that path.
    /// </summary>
    public static Task WriteAsync(
        string path,
        Stream content,
        bool overwrite = true,
        Func<CancellationToken, ValueTask>? beforeCommit = null,
        CancellationToken cancellationToken = default) =>
        WriteCoreAsync(path, content, overwrite, null, beforeCommit, cancellationToken);

    private static async Task WriteCoreAsync(
        string path,
        Stream content,
        bool overwrite,
        UnixFileMode? fileMode,
        Func<CancellationToken, ValueTask>? beforeCommit,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(content);
        cancellationToken.ThrowIfCancellationRequested();

        // The full path is resolved so the staging file lands in the same directory as the
        // destination, keeping the final move a rename on one volume.
        path = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(path)!;
        // A fresh GUID per write means two writers never share a staging name; the leading dot
        // keeps it out of ordinary listings.
        var temporary = Path.Combine(directory, $".agentds-write-{Guid.NewGuid():N}.tmp");
        var ownsTemporary = false;
        try
        {
            await using (var staged = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                FileOptions.Asynchronous))
            {
                // Set only after creation succeeds, so a failed open never deletes a file this
                // call did not create.
                ownsTemporary = true;
                await content.CopyToAsync(staged, cancellationToken).ConfigureAwait(false);
                await staged.FlushAsync(cancellationToken).ConfigureAwait(false);
                staged.Flush(flushToDisk: true);
            }
            // The mode is applied to the staged file before the move, so the destination never
            // appears without it.
            if (fileMode is { } mode) FileModes.Current.Write(temporary, mode);
            cancellationToken.ThrowIfCancellationRequested();
            // The hook runs after the image is complete but before commit; if it throws, the
            // destination is left unchanged.
            if (beforeCommit is not null) await beforeCommit(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            await ReplaceAsync(temporary, path, overwrite, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // After a successful move the staging path no longer exists, so this delete has
            // nothing to remove; on failure it removes the orphaned image.
            if (ownsTemporary) Discard(temporary);
        }
    }

    private static async Task ReplaceAsync(
        string temporary,
        string path,
        bool overwrite,
        CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // With overwrite false, an existing destination makes the move throw, and that
                // error is not retried unless it matches the refusal filter.
                File.Move(temporary, path, overwrite);
                return;
            }
            catch (Exception error) when (attempt < ReplaceAttempts && Refused(error))
            {
                // Windows can refuse concurrent overwrite replacement without
                // exposing a partial destination. Keep the source unchanged and
                // retry a bounded number of times.
                await Task.Delay(ReplaceRetryDelay * attempt, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    // Access refusal or a sharing violation (error 32) while another handle holds the
    // destination; both clear by retrying.
    private static bool Refused(Exception error) =>
        error is UnauthorizedAccessException ||
        (error is IOException && (error.HResult & 0xFFFF) == 32);

    /// <summary>Reads the complete file image from a bounded, shared read stream.</summary>
    public static async Task<byte[]> ReadAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 81920,
            FileOptions.Asynchronous);
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        return buffer.ToArray();
    }

    private static void Discard(string temporary)
    {
        try
        {
            // Delete of an already-missing path does not throw, so the post-commit call is
            // harmless.
            File.Delete(temporary);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The original outcome is more important than reporting temporary-file cleanup.
        }
    }
}
