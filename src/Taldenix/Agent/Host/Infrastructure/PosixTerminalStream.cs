/*
 * Wraps one non-blocking descriptor as a stream that only reads or only writes, running every
 * operation on a thread-pool task through Execute. Execute checks direction and disposal under the
 * gate lock, counts the operation, holds a reference on the SafeFileHandle and takes the one-slot
 * semaphore so calls run one at a time. ReadCore and WriteCore loop over native read and write,
 * handing errors to RetryOrWait, which polls in 50 ms slices so cancellation and disposal are
 * noticed. Dispose closes the handle at once but leaves the semaphore to the last finishing
 * operation.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Converts an unbuffered non-blocking POSIX descriptor into a disposal-safe, directional byte stream.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos"), System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class PosixTerminalStream : Stream
{
    /// <summary>
    /// Set by the constructor and disposed in Dispose, which makes the stream its owner.
    /// </summary>
    private SafeFileHandle? handle;
    private FileAccess access;
    private PosixConstants constants;
    /// <summary>
    /// Guards disposed and operations together so Dispose and the last finishing operation agree on
    /// who disposes serial.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// One slot: at most one read or write runs against the descriptor at a time.
    /// </summary>
    private readonly SemaphoreSlim serial = new(1, 1);
    /// <summary>
    /// Counts Execute calls that passed the initial check and have not yet left their finally
    /// block.
    /// </summary>
    private int operations;
    private bool disposed;

    public PosixTerminalStream(SafeFileHandle handle, FileAccess access, PosixConstants constants)
    {
        this.handle = handle;
        this.access = access;
        this.constants = constants;
    }

    /// <summary>
    /// Returns false after disposal, even for the direction the stream was created with.
    /// </summary>
    public override bool CanRead => !Volatile.Read(ref disposed) && access == FileAccess.Read;

    public override bool CanWrite => !Volatile.Read(ref disposed) && access == FileAccess.Write;

    public override bool CanSeek => false;

    public override long Length => throw new NotSupportedException();

    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    /// <remarks>
    /// Output is unbuffered, so a successful semantic write is the complete flush operation and no synchronization non-goal exists.
    /// </remarks>
    public override void Flush() => Check(CancellationToken.None);

    /// <inheritdoc />
    /// <remarks>
    /// Output is unbuffered; completion after validating state is the flush operation, and synchronization is a non-goal.
    /// </remarks>
    public override Task FlushAsync(CancellationToken cancellationToken)
    {
        Check(cancellationToken);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The synchronous calls block on the async path and pass no cancellation token.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>
    /// Task.Run moves the blocking retry loop off the caller's thread, and the ValueTask wraps that
    /// task.
    /// </summary>
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
        new(Task.Run(() => Execute(() => ReadCore(buffer, cancellationToken), FileAccess.Read, cancellationToken)));

    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>
    /// The dummy 0 result only lets the write reuse the generic Execute.
    /// </summary>
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
        new(Task.Run(() => Execute(() => { WriteCore(buffer, cancellationToken); return 0; }, FileAccess.Write, cancellationToken)));

    private T Execute<T>(Func<T> operation, FileAccess requested, CancellationToken token)
    {
        bool referenced = false, serialized = false;
        using (gate.EnterScope())
        {
            // Checking under the gate means an operation can't be counted after Dispose has set
            // disposed.
            Check(token);
            if (access != requested)
            {
                throw new NotSupportedException("The terminal stream does not support this direction.");
            }

            operations++;
        }

        try
        {
            // The added reference keeps Dispose from closing the descriptor while native calls use
            // it; the close is deferred until the release below.
            handle!.DangerousAddRef(ref referenced);
            // Waits in 50 ms slices and checks between them, so a queued caller stops waiting once
            // the stream is disposed or the token is cancelled.
            while (!(serialized = serial.Wait(50, token)))
            {
                Check(token);
            }

            // Checked again because disposal or cancellation may have happened while waiting for
            // the slot.
            Check(token);
            return operation();
        }
        finally
        {
            // Each release depends on its matching acquisition having succeeded, since either step
            // can throw first.
            if (serialized)
            {
                serial.Release();
            }

            if (referenced)
            {
                handle!.DangerousRelease();
            }

            using (gate.EnterScope())
            {
                // After Dispose the last finishing operation disposes serial; Dispose does so
                // itself only when none is running, so no thread releases a disposed semaphore.
                if (--operations == 0 && disposed)
                {
                    serial.Dispose();
                }
            }
        }
    }

    private int ReadCore(Memory<byte> destination, CancellationToken token)
    {
        if (destination.IsEmpty)
        {
            return 0;
        }

        // Reads through a bounce array of at most 16 KiB: a 64 KiB destination gets at most 16384
        // bytes per call, a 100-byte one at most 100.
        byte[] bytes = new byte[Math.Min(destination.Length, 16 * 1024)];
        while (true)
        {
            Check(token);
            nint result = PosixInterop.Read(handle!, bytes, (nuint)bytes.Length);
            // A zero result from the native read also returns 0, the stream's end-of-data value.
            if (result >= 0)
            {
                bytes.AsMemory(0, (int)result).CopyTo(destination);
                return (int)result;
            }

            int error = Marshal.GetLastPInvokeError();
            // The error number PosixConstants marks as end of stream is mapped to 0 instead of
            // being thrown.
            if (error == constants.ReadEndOfStreamError)
            {
                return 0;
            }

            // Error 4 returns at once and the read is retried; the try-again error waits for
            // readiness first.
            RetryOrWait(error, 1, token);
        }
    }

    private void WriteCore(ReadOnlyMemory<byte> source, CancellationToken token)
    {
        while (!source.IsEmpty)
        {
            Check(token);
            // Copies at most 16 KiB per native call; a partial result advances source by the count
            // written, so with 40000 bytes and a first write of 10000 the next chunk starts at
            // offset 10000.
            byte[] bytes = source[..Math.Min(source.Length, 16 * 1024)].ToArray();
            nint result = PosixInterop.Write(handle!, bytes, (nuint)bytes.Length);
            if (result > 0)
            {
                source = source[(int)result..];
            }
            else if (result < 0)
            {
                RetryOrWait(Marshal.GetLastPInvokeError(), 4, token);
            }
            else
            {
                // With bytes left and nothing written, looping would never end, so this is treated
                // as failure.
                throw new IOException("Terminal input made no progress.");
            }
        }
    }

    private void RetryOrWait(int error, short direction, CancellationToken token)
    {
        // Error 4 returns so the caller reissues the native call without polling.
        if (error == 4)
        {
            return;
        }

        if (error != constants.TryAgainError)
        {
            throw new IOException($"Terminal I/O failed (errno {error}).");
        }

        // ReadCore passes 1 and WriteCore passes 4 as the poll event mask.
        PosixInterop.PollDescriptor descriptor = new()
        {
            Descriptor = handle!.DangerousGetHandle().ToInt32(),
            Events = direction,
        };
        int pollResult;
        do
        {
            Check(token);
            // One descriptor with a 50 ms timeout; a zero result loops so Check runs again.
            pollResult = PosixInterop.Poll(ref descriptor, 1, 50);
            if (pollResult > 0)
            {
                // A ready result with the 0x20 returned-event bit set is reported as an unusable
                // descriptor rather than retried.
                if ((descriptor.ReturnedEvents & 0x20) != 0)
                {
                    throw new IOException("The terminal descriptor is unavailable.");
                }

                return;
            }
        }
        while (pollResult >= 0 || Marshal.GetLastPInvokeError() == 4);
        // Reached only when poll fails with an error other than 4.
        throw new IOException($"Terminal readiness failed (errno {Marshal.GetLastPInvokeError()}).");
    }

    private void Check(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A volatile read, because Dispose sets disposed under the gate while this check runs
        // without it.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed), this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            using (gate.EnterScope())
            {
                if (!disposed)
                {
                    // Disposing the handle drops only this owner's reference; in-flight operations
                    // holding their own references keep the descriptor open until they release,
                    // then see disposed and throw ObjectDisposedException.
                    disposed = true;
                    handle!.Dispose();
                    if (operations == 0)
                    {
                        serial.Dispose();
                    }
                }
            }
        }

        base.Dispose(disposing);
    }
}
