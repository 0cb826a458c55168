using Taldenix.Terminal.Contracts;

namespace Taldenix.Agent.Plugins.Terminal;

/// <summary>One view attached to a shell: it receives the shell's output until it is disposed.</summary>
internal sealed class TerminalAttachment(TerminalShell shell, TerminalOutputSink output) : ITerminalAttachment
{
    private int disposed;

    /// <summary>Where the shell delivers its output.</summary>
    internal TerminalOutputSink Output { get; } = output;

    /// <summary>Completes with the shell's exit code.</summary>
    public Task<int> Exited => shell.Completion;

    /// <summary>Replays the scrollback, for a view that missed output.</summary>
    public Task ResyncAsync(CancellationToken cancellationToken) => shell.ResyncAsync(this, cancellationToken);

    /// <summary>Detaches the view; the shell keeps running.</summary>
    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0) shell.Detach(this);
        return ValueTask.CompletedTask;
    }
}
