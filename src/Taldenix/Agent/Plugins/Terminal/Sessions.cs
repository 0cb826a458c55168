using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Terminal;

/// <summary>Resolves the absolute root directory of a project.</summary>
internal delegate Task<string?> ProjectRootResolver(Guid projectId, CancellationToken cancellationToken);

/// <summary>Owns the plugin's shells per project for their whole lifetime.</summary>
internal sealed class TerminalSessions : IAsyncDisposable
{
    /// <summary>The scrollback capacity in bytes.</summary>
    internal const int ScrollbackCapacity = 512 * 1024;

    /// <summary>The logger onto which background failures are reported.</summary>
    private readonly ILogger? log;

    /// <summary>Reports a failure that no caller can observe.</summary>
    /// <param name="message">The message.</param>
    /// <param name="error">The failure.</param>
    public void Report(string message, Exception error)
    {
        // Without a logger the failure is dropped, since there is no caller to hand it back to.
        if (log is not null)
        {
            Failure(log, message, error);
        }
    }

    /// <summary>Logs a failure that has no caller to return it to.</summary>
    private static readonly Action<ILogger, string, Exception> Failure =
        LoggerMessage.Define<string>(LogLevel.Error, new EventId(1, "TerminalFailure"), "{Message}");

    /// <summary>Guards the session state.</summary>
    private readonly Lock gate = new();

    /// <summary>The process capabilities of the host.</summary>
    private readonly IProcessAccess processes;
    /// <summary>
    /// Builds the start request for a shell; this class only supplies the root, temp folder and
    /// size.
    /// </summary>
    private readonly ITerminalShell terminal;
    private readonly ProjectRootResolver projectRoot;
    /// <summary>
    /// Shells per project, in start order; a project with no shell may have no entry or an empty
    /// list.
    /// </summary>
    private readonly Dictionary<Guid, List<TerminalShell>> shells = new();
    /// <summary>
    /// Running count of shells started per project, never decremented, so names stay unique even
    /// after a shell closes.
    /// </summary>
    private readonly Dictionary<Guid, int> started = new();
    private readonly CancellationToken lifetime;
    private bool disposed;

    /// <summary>Initializes a new instance.</summary>
    /// <param name="processes">The process capabilities of the host.</param>
    /// <param name="terminal">Owns how a shell is started.</param>
    /// <param name="projectRoot">Resolves the working directory of a project.</param>
    /// <param name="lifetime">Cancels every shell when the host unloads the plugin.</param>
    public TerminalSessions(IProcessAccess processes, ITerminalShell terminal, ProjectRootResolver projectRoot, CancellationToken lifetime, ILogger? log = null)
    {
        this.log = log;
        this.processes = processes;
        this.terminal = terminal;
        this.projectRoot = projectRoot;
        this.lifetime = lifetime;
    }

    /// <summary>Raised after a shell starts or exits.</summary>
    public event Action<Guid>? Changed;

    /// <summary>Why terminals are unavailable on this host, or <see langword="null" /> when one can be started.</summary>
    public string? UnavailableReason => Unavailable(this.processes.Capabilities);

    /// <summary>Explains why the host cannot provide a terminal.</summary>
    internal static string? Unavailable(ProcessCapabilities capabilities)
    {
        if (capabilities.SupportedIoModes.Contains(ProcessIoMode.PseudoTerminal))
        {
            return null;
        }

        string reason = "This host cannot start a pseudo-terminal.";
        // A blank host detail is left out, so the message never ends in a stray space.
        return capabilities.UnavailableReason is { Length: > 0 } detail ? reason + " " + detail : reason;
    }

    /// <summary>Lists the shells of a project.</summary>
    /// <param name="projectId">The project.</param>
    public IReadOnlyList<TerminalShell> ShellsFor(Guid projectId)
    {
        using (this.gate.EnterScope())
        {
            // Returns a copy so callers can enumerate while shells are added or closed
            // concurrently.
            return this.shells.TryGetValue(projectId, out List<TerminalShell>? list)
                ? [.. list]
                : [];
        }
    }

    /// <summary>Resolves a shell by its identity.</summary>
    /// <param name="shellId">The shell.</param>
    internal TerminalShell Find(Guid shellId)
    {
        using (this.gate.EnterScope())
        {
            // Linear search over every project's shells; an unknown or already closed shell throws
            // rather than returning null.
            return this.shells.Values.SelectMany(static list => list).FirstOrDefault(shell => shell.Id == shellId)
                ?? throw new KeyNotFoundException("The shell is unavailable.");
        }
    }

    /// <summary>Starts an interactive shell in the project.</summary>
    /// <param name="projectId">The project.</param>
    /// <param name="size">The initial viewport.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    public async Task<TerminalShell> StartAsync(Guid projectId, TerminalSize size, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(size);

        // Early check only; disposal can still happen during the awaits below, which is why it is
        // checked again before registering.
        using (this.gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);
        }

        string root = await this.projectRoot(projectId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The project is not available.");
        // Creates the project's tmp folder if absent; an existing folder is reused.
        string tmp = Directory.CreateDirectory(Path.Combine(root, "tmp")).FullName;
        ProcessStartRequest request = this.terminal.Start(root, tmp, size);
        IProcessSession session = await this.processes.StartAsync(request, cancellationToken).ConfigureAwait(false);

        TerminalShell shell;
        try
        {
            int number;
            using (this.gate.EnterScope())
            {
                // The first shell of a project gets number 1, so a shell started from "bash" is
                // named "bash 1", then "bash 2".
                number = this.started[projectId] = this.started.GetValueOrDefault(projectId) + 1;
            }
            shell = new TerminalShell(projectId, $"{Path.GetFileName(request.Executable)} {number}", session, size, ScrollbackCapacity, this.lifetime);
        }
        catch
        {
            // The process is already running here, so it is stopped if the shell cannot be built
            // around it.
            await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        bool registered;
        using (this.gate.EnterScope())
        {
            // Registration and the disposed check share one lock acquisition, so DisposeAsync
            // either sees this shell or this method sees disposal.
            registered = !this.disposed;
            if (registered)
            {
                if (!this.shells.TryGetValue(projectId, out List<TerminalShell>? list))
                {
                    this.shells[projectId] = list = [];
                }
                list.Add(shell);
            }
        }

        if (!registered)
        {
            // Disposal won the race; the shell never reached the list, so it is torn down here.
            await shell.DisposeAsync().ConfigureAwait(false);
            throw new ObjectDisposedException(nameof(TerminalSessions));
        }

        // The handler is attached before the pump starts, so an immediate exit still raises
        // Changed.
        shell.Exited += this.OnExited;
        shell.Start();
        this.Changed?.Invoke(projectId);
        return shell;
    }

    /// <summary>Closes a shell and stops it.</summary>
    /// <param name="shell">The shell to close.</param>
    public async Task CloseAsync(TerminalShell shell)
    {
        ArgumentNullException.ThrowIfNull(shell);

        bool owned;
        using (this.gate.EnterScope())
        {
            // Only the caller that removes the shell from the list goes on to dispose it, so two
            // closes of one shell dispose it once.
            owned = this.shells.TryGetValue(shell.ProjectId, out List<TerminalShell>? list) && list.Remove(shell);
        }
        if (!owned)
        {
            return;
        }

        // Unsubscribed first so the exit raised while stopping does not signal Changed twice.
        shell.Exited -= this.OnExited;
        await shell.DisposeAsync().ConfigureAwait(false);
        this.Changed?.Invoke(shell.ProjectId);
    }

    /// <summary>
    /// Both exit and close report only the project, so listeners re-read its shells.
    /// </summary>
    private void OnExited(TerminalShell shell) => this.Changed?.Invoke(shell.ProjectId);

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S2930:\"IDisposables\" should be disposed", Justification = "TerminalShell owns session and its own lifetime; this disposes that ownership.")]
    public async ValueTask DisposeAsync()
    {
        TerminalShell[] all;
        using (this.gate.EnterScope())
        {
            if (this.disposed)
            {
                return;
            }
            // Set under the lock so StartAsync registrations stop before the list is snapshotted
            // and cleared.
            this.disposed = true;
            all = [.. this.shells.Values.SelectMany(static list => list)];
            this.shells.Clear();
        }
        foreach (TerminalShell shell in all)
        {
            shell.Exited -= this.OnExited;
        }

        // Shells stop in parallel, each waiting up to its own grace period, so unload takes about
        // one grace period rather than one per shell.
        await Task.WhenAll(all.Select(shell => shell.DisposeAsync().AsTask())).ConfigureAwait(false);
    }
}

/// <summary>A chunk of terminal output.</summary>
internal readonly record struct TerminalChunk(byte[] Data, bool Replay);

/// <summary>Consumes terminal output.</summary>
/// <param name="chunk">The output.</param>
internal delegate ValueTask TerminalOutputSink(TerminalChunk chunk);
