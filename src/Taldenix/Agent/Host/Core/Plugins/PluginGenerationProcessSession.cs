using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// A process session as a plugin generation sees it: every call runs as an operation of the
/// generation, so a retiring generation's calls are cancelled with it. A bound session is owned by
/// the generation (retirement stops it); a borrowed one stays owned by whoever started it.
/// </summary>
internal sealed class PluginGenerationProcessSession : IProcessSession
{
    private readonly IProcessSession session;
    private readonly PluginGenerationLifetime generation;
    private readonly bool owned;

    private PluginGenerationProcessSession(IProcessSession session, PluginGenerationLifetime generation, bool owned)
    {
        this.session = session;
        this.generation = generation;
        this.owned = owned;
        StandardInput = new OwnedStream(session.StandardInput, generation);
        Terminal = new OwnedTerminal(session.Terminal, generation);
    }

    /// <summary>Adopts a helper the generation started; a generation that is retiring stops it and refuses.</summary>
    internal static async Task<IProcessSession> BindAsync(IManagedProcessSession helper, PluginGenerationLifetime generation)
    {
        ArgumentNullException.ThrowIfNull(helper);
        if (!await generation.TryOwnProcessAsync(helper).ConfigureAwait(false))
        {
            await helper.DisposeAsync().ConfigureAwait(false);
            throw new InvalidOperationException("The plugin generation is retiring.");
        }
        return new PluginGenerationProcessSession(helper, generation, owned: true);
    }

    /// <summary>Wraps a session that the caller's run owns.</summary>
    internal static IProcessSession Borrow(IProcessSession session, PluginGenerationLifetime generation)
    {
        ArgumentNullException.ThrowIfNull(session);
        return new PluginGenerationProcessSession(session, generation, owned: false);
    }

    public Stream StandardInput { get; }
    public Stream StandardOutput => session.StandardOutput;
    public Stream StandardError => session.StandardError;
    public IPseudoTerminal Terminal { get; }

    public async Task<ProcessSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await session.GetSnapshotAsync(operation.Token).ConfigureAwait(false);
    }

    public async Task<ProcessExit> WaitForExitAsync(CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await session.WaitForExitAsync(operation.Token).ConfigureAwait(false);
    }

    public async Task RequestStopAsync(CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await session.RequestStopAsync(operation.Token).ConfigureAwait(false);
    }

    public async Task ForceStopAsync(CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await session.ForceStopAsync(operation.Token).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
        => owned ? generation.ReleaseOwnedResourceAsync(session) : session.DisposeAsync();

    private sealed class OwnedTerminal(IPseudoTerminal terminal, PluginGenerationLifetime generation) : IPseudoTerminal
    {
        public Stream Input { get; } = terminal is null ? Stream.Null : new OwnedStream(terminal.Input, generation);
        public Stream Output => terminal.Output;

        public async Task ResizeAsync(TerminalSize size, CancellationToken cancellationToken = default)
        {
            using var operation = new PluginOwnedOperation(generation, cancellationToken);
            await terminal.ResizeAsync(size, operation.Token).ConfigureAwait(false);
        }
    }

    /// <summary>A write side whose writes run as operations of the generation.</summary>
    internal sealed class OwnedStream(Stream inner, PluginGenerationLifetime generation) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Flush()
        {
            using var operation = new PluginOwnedOperation(generation, CancellationToken.None);
            inner.Flush();
        }

        public override async Task FlushAsync(CancellationToken cancellationToken)
        {
            using var operation = new PluginOwnedOperation(generation, cancellationToken);
            await inner.FlushAsync(operation.Token).ConfigureAwait(false);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            using var operation = new PluginOwnedOperation(generation, CancellationToken.None);
            inner.Write(buffer, offset, count);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            using var operation = new PluginOwnedOperation(generation, cancellationToken);
            await inner.WriteAsync(buffer, operation.Token).ConfigureAwait(false);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
