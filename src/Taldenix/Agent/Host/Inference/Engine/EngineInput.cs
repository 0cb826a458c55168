using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Agent.Host.Inference.Engine.Protocol;

namespace Taldenix.Agent.Host.Inference.Engine;

/// <summary>
/// A run's input stream. Its chunks arrive as the host writes them, each one bounded; nothing needs the
/// total length up front. The channel modulates the engine's reads, so a slow consumer holds up the peer,
/// not the host's memory.
/// </summary>
public sealed class EngineInput : IAsyncEnumerable<JsonElement>
{
    /// <summary>The chunks a run's input may hold ahead of being read.</summary>
    public const int Capacity = 4;

    /// <summary>
    /// Capacity bounds unread chunks, and Wait mode makes a fifth write wait for a read instead of
    /// dropping or growing the buffer.
    /// </summary>
    private readonly Channel<JsonElement> chunks = Channel.CreateBounded<JsonElement>(new BoundedChannelOptions(Capacity)
    {
        SingleReader = true,
        SingleWriter = true,
        FullMode = BoundedChannelFullMode.Wait
    });

    private readonly EngineFrames frames;
    private readonly CancellationToken run;
    private long expected;

    internal EngineInput(EngineFrames frames, bool declared, CancellationToken run)
    {
        this.frames = frames;
        this.run = run;
        Declared = declared;

        // Without a declared stream the writer is completed at once, so enumeration ends
        // immediately and any chunk the host sends is refused.
        if (!declared)
        {
            chunks.Writer.TryComplete();
        }
    }

    /// <summary>Whether the run declared an input stream. When it didn't, the sequence is empty and the run's own output is terminal.</summary>
    public bool Declared { get; }

    /// <summary>Reads the input's chunks in order, ending when the host ends them.</summary>
    public async IAsyncEnumerator<JsonElement> GetAsyncEnumerator(CancellationToken cancellationToken = default)
    {
        // Reading stops either when the caller cancels or when the run itself is cancelled.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, run);

        while (await chunks.Reader.WaitToReadAsync(linked.Token).ConfigureAwait(false))
        {
            while (chunks.Reader.TryRead(out var chunk))
            {
                try
                {
                    // The finally hands each chunk back to the frames even when the consumer stops
                    // enumerating early.
                    yield return chunk;
                }
                finally
                {
                    frames.Release(chunk);
                }
            }
        }
    }

    internal async Task AddAsync(EngineInputChunk chunk, CancellationToken cancellationToken)
    {
        // Chunks must arrive in order with no gaps: the first due is 0, and a duplicate or skipped
        // sequence is rejected before it counts.
        if (chunk.Sequence != Interlocked.Read(ref expected))
        {
            throw new InvalidOperationException($"Input chunk {chunk.Sequence} arrived where {Interlocked.Read(ref expected)} was due.");
        }

        // The counter moves on before the write, so a chunk that then fails to be written still
        // uses up its sequence number.
        Interlocked.Increment(ref expected);

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, run);

        try
        {
            // The stored copy is a clone, while the release below and on failure applies to the
            // incoming element.
            await chunks.Writer.WriteAsync(chunk.Chunk.Clone(), linked.Token).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            // The stream already ended (or the run went away); there's no consumer for this chunk
            frames.Release(chunk.Chunk);
            throw new InvalidOperationException("The run's input has ended.");
        }
        catch (OperationCanceledException)
        {
            frames.Release(chunk.Chunk);
            throw new InvalidOperationException("The run has ended.");
        }
    }

    internal void End()
    {
        // Ending twice, or after the stream was never declared, is treated as a protocol error.
        if (!chunks.Writer.TryComplete())
        {
            throw new InvalidOperationException("The run's input has already ended.");
        }
    }

    internal void Close()
    {
        // Close may follow End or run without it, and buffered chunks nobody will read are
        // released so their frames are reclaimed.
        chunks.Writer.TryComplete();

        while (chunks.Reader.TryRead(out var undelivered))
        {
            frames.Release(undelivered);
        }
    }
}
