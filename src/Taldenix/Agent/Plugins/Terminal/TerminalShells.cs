/*
 * Adapts the session registry to the ITerminalShells contract used by other plugins. Each call
 * resolves the shell by id through TerminalSessions.Find, which throws KeyNotFoundException for an
 * unknown or already closed id, then forwards to that shell. Results are returned as
 * TerminalShellInfo snapshots.
 */
using Taldenix.Agent.Sdk;
using Taldenix.Terminal.Contracts;

namespace Taldenix.Agent.Plugins.Terminal;

/// <summary>Exposes terminal shells to other plugins.</summary>
internal sealed class TerminalShells(TerminalSessions sessions) : ITerminalShells
{
    /// <summary>Lists the shells of a project.</summary>
    public IReadOnlyList<TerminalShellInfo> List(Guid projectId) =>
        [.. sessions.ShellsFor(projectId).Select(View)];

    /// <summary>Starts a shell.</summary>
    public async Task<TerminalShellInfo> StartAsync(Guid projectId, int columns, int rows, CancellationToken cancellationToken)
    {
        // The size is passed on unchecked. Before returning, StartAsync resolves the project root,
        // creates its tmp folder and starts the output pump.
        TerminalShell shell = await sessions.StartAsync(projectId, new TerminalSize(columns, rows), cancellationToken).ConfigureAwait(false);
        return View(shell);
    }

    /// <summary>Attaches to a shell.</summary>
    public async Task<ITerminalAttachment> AttachAsync(Guid shellId, Func<ReadOnlyMemory<byte>, bool, ValueTask> output, CancellationToken cancellationToken) =>
        await sessions.Find(shellId)
            .AttachAsync(chunk => output(chunk.Data, chunk.Replay), cancellationToken)
            .ConfigureAwait(false);

    /// <summary>Writes input.</summary>
    public Task WriteAsync(Guid shellId, ReadOnlyMemory<byte> input, CancellationToken cancellationToken) =>
        sessions.Find(shellId).WriteInputAsync(input, cancellationToken);

    /// <summary>Resizes a shell.</summary>
    public async Task ResizeAsync(Guid shellId, int columns, int rows, CancellationToken cancellationToken) =>
        await sessions.Find(shellId).ResizeAsync(columns, rows, cancellationToken).ConfigureAwait(false);

    /// <summary>Closes a shell.</summary>
    public Task CloseAsync(Guid shellId, CancellationToken cancellationToken)
    {
        // Cancellation is checked only here, because closing waits for the shell to stop without a
        // token.
        cancellationToken.ThrowIfCancellationRequested();
        // Two concurrent closes can both pass Find, but CloseAsync disposes a shell only if it
        // removes that shell from its list.
        return sessions.CloseAsync(sessions.Find(shellId));
    }

    /// <summary>
    /// Exit stays null while the shell runs, so ExitCode is null until it ends.
    /// </summary>
    private static TerminalShellInfo View(TerminalShell shell) =>
        new(shell.Id, shell.ProjectId, shell.Name, shell.Started, shell.Exit?.ExitCode);
}
