using System.IO.Pipelines;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Reads one output stream of a child process to its end: every chunk goes to the session's
/// output sink, and, while this wrapper is open, to whoever reads the wrapper as a stream. The
/// pump never waits for that reader, so a child is never held up by output nobody reads; disposing
/// the wrapper only stops the copy for the reader, and <see cref="Drain"/> completes once the
/// source has ended and the sink has been told.
/// </summary>
internal sealed class ProcessOutputPipe : Stream
{
    private readonly Pipe pipe = new(new PipeOptions(pauseWriterThreshold: 0, resumeWriterThreshold: 0, useSynchronizationContext: false));
    private readonly Stream reader;
    private volatile bool closed;

    internal ProcessOutputPipe(Stream source, IProcessOutputSink sink, BackgroundOutputChannel channel)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(sink);
        reader = pipe.Reader.AsStream();
        Drain = Task.Run(() => PumpAsync(source, sink, channel));
    }

    /// <summary>Completes when the source has ended and the sink's channel is closed.</summary>
    internal Task Drain { get; }

    public override bool CanRead => !closed;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => reader.Read(buffer, offset, count);

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        reader.ReadAsync(buffer, offset, count, cancellationToken);

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
        reader.ReadAsync(buffer, cancellationToken);

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !closed)
        {
            closed = true;
            // The reader side goes away; the pump keeps feeding the sink until the source ends.
            pipe.Reader.Complete();
        }
        base.Dispose(disposing);
    }

    private async Task PumpAsync(Stream source, IProcessOutputSink sink, BackgroundOutputChannel channel)
    {
        var buffer = new byte[16 * 1024];
        Exception? failure = null;
        try
        {
            while (true)
            {
                int read = await source.ReadAsync(buffer).ConfigureAwait(false);
                if (read == 0)
                    break;
                sink.Append(channel, buffer.AsSpan(0, read));
                if (!closed)
                    await pipe.Writer.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or InvalidOperationException)
        {
            failure = error;
        }
        finally
        {
            sink.EndChannel(failure);
            await pipe.Writer.CompleteAsync(failure).ConfigureAwait(false);
        }
    }
}
