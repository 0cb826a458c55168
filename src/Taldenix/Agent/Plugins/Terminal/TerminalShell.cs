using System.Runtime.CompilerServices;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Terminal;

/// <summary>A shell that outlives its attachments.</summary>
internal sealed class TerminalShell : IAsyncDisposable
{
    /// <summary>How long the fast path waits for a console group to stop before terminating it.</summary>
    internal static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(2);

    /// <summary>The size of a single read.</summary>
    private const int ReadSize = 16 * 1024;
    /// <summary>
    /// The process owns the pseudo-terminal; disposing it ends both.
    /// </summary>
    private readonly IProcessSession process;
    private readonly IPseudoTerminal terminal;
    private readonly TerminalScrollback scrollback;
    private readonly CancellationTokenSource lifetime;

    /// <summary>Serializes output delivery and scrollback replay.</summary>
    private readonly SemaphoreSlim delivery = new(1, 1);
    /// <summary>
    /// Serializes writes so bytes from concurrent callers are never interleaved.
    /// </summary>
    private readonly SemaphoreSlim input = new(1, 1);
    private readonly Lock gate = new();
    private readonly List<TerminalAttachment> attachments = [];
    private readonly TaskCompletionSource<int> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed until Start runs, so disposing a shell that never started does not wait.
    /// </summary>
    private Task pump = Task.CompletedTask;

    /// <summary>
    /// Gets the identity.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>Gets the project.</summary>
    public Guid ProjectId { get; }

    /// <summary>Gets the name.</summary>
    public string Name { get; }

    /// <summary>Gets the time when it started.</summary>
    public DateTimeOffset Started { get; } = DateTimeOffset.UtcNow;

    /// <summary>Gets the completion.</summary>
    internal Task<int> Completion => this.completion.Task;

    private TerminalSize size;
    private ProcessExit? exit;
    private int disposed;

    /// <summary>Initializes a new instance.</summary>
    /// <param name="projectId">The project.</param>
    /// <param name="name">The name.</param>
    /// <param name="process">The process owning the shell.</param>
    /// <param name="initialSize">The initial size.</param>
    /// <param name="scrollbackCapacity">The scrollback capacity, in bytes.</param>
    /// <param name="lifetime">Cancels the shell from outside.</param>
    public TerminalShell(Guid projectId, string name, IProcessSession process, TerminalSize initialSize, int scrollbackCapacity, CancellationToken lifetime)
    {
        this.ProjectId = projectId;
        this.Name = name;
        this.process = process;
        // Only sessions started with a pseudo-terminal are accepted; a plain process session fails
        // here.
        this.terminal = process.Terminal ?? throw new ArgumentException("The process has no pseudo-terminal.", nameof(process));
        this.size = initialSize;
        this.scrollback = new TerminalScrollback(scrollbackCapacity);
        // Linked so the plugin lifetime and this shell's own disposal can each stop the pump.
        this.lifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
    }

    /// <summary>Gets the exit once the shell has ended.</summary>
    /// <returns>The value.</returns>
    public ProcessExit? Exit
    {
        get
        {
            using (this.gate.EnterScope())
            {
                return this.exit;
            }
        }
    }

    /// <summary>Raised once the shell ends.</summary>
    public event Action<TerminalShell>? Exited;

    /// <summary>Starts relaying the shell output.</summary>
    public void Start() => this.pump = Task.Run(this.PumpAsync);

    /// <summary>Attaches a view, replaying the scrollback first.</summary>
    /// <param name="view">The view.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    public async Task<TerminalAttachment> AttachAsync(TerminalOutputSink view, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(view);
        // Holding the delivery lock means no live chunk is sent between the replay and joining the
        // list, so a view sees each byte exactly once.
        await this.delivery.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in this.disposed) != 0, this);
            TerminalAttachment attachment = new(this, view);
            // The replay is sent before the view is added, so a view that throws on replay is
            // never registered.
            await view(new TerminalChunk(this.scrollback.ToArray(), Replay: true)).ConfigureAwait(false);
            using (this.gate.EnterScope())
            {
                // Disposal may have cleared the list while the replay was awaited; adding after
                // that would leave the view attached to a dead shell.
                ObjectDisposedException.ThrowIf(Volatile.Read(in this.disposed) != 0, this);
                this.attachments.Add(attachment);
            }

            return attachment;
        }
        finally
        {
            this.delivery.Release();
        }
    }

    /// <summary>Stops delivering to an attachment.</summary>
    internal void Detach(TerminalAttachment attachment)
    {
        using (this.gate.EnterScope())
        {
            this.attachments.Remove(attachment);
        }
    }

    /// <summary>Replays the scrollback to an attachment that missed output under backpressure.</summary>
    internal async Task ResyncAsync(TerminalAttachment attachment, CancellationToken cancellationToken)
    {
        await this.delivery.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using (this.gate.EnterScope())
            {
                // A view that detached, or was dropped after a failed delivery, gets no replay.
                if (!this.attachments.Contains(attachment))
                {
                    return;
                }
            }

            try
            {
                await attachment.Output(new TerminalChunk(this.scrollback.ToArray(), Replay: true)).ConfigureAwait(false);
            }
            catch
            {
                // A view that cannot take the replay is removed, but the error still reaches its
                // caller.
                this.Detach(attachment);
                throw;
            }
        }
        finally
        {
            this.delivery.Release();
        }
    }

    /// <summary>Writes input to the shell.</summary>
    /// <param name="data">The input.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    public async Task WriteInputAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        // Input after exit or disposal is silently dropped instead of failing.
        if (data.IsEmpty || this.Exit is not null || Volatile.Read(in this.disposed) != 0)
        {
            return;
        }

        await this.input.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await this.terminal.Input.WriteAsync(data, cancellationToken).ConfigureAwait(false);
            await this.terminal.Input.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
            // The shell is ending; the exit reports it.
        }
        finally
        {
            this.input.Release();
        }
    }

    /// <summary>Resizes the shell when the viewport differs from the last requested size.</summary>
    /// <param name="columns">The columns.</param>
    /// <param name="rows">The rows.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    public async Task<bool> ResizeAsync(int columns, int rows, CancellationToken cancellationToken = default)
    {
        // Non-positive sizes are ignored rather than passed to the pseudo-terminal.
        if (columns <= 0 || rows <= 0)
        {
            return false;
        }

        TerminalSize requested = new(columns, rows);
        using (this.gate.EnterScope())
        {
            // The size is recorded before the resize call, so a repeat of the same size is skipped
            // even if that call then fails.
            if (this.exit is not null || this.size == requested)
            {
                return false;
            }
            this.size = requested;
        }

        try
        {
            await this.terminal.ResizeAsync(requested, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }

        return true;
    }

    /// <summary>Relays output until the shell ends or the plugin unloads.</summary>
    private async Task PumpAsync()
    {
        CancellationToken token = this.lifetime.Token;
        byte[] buffer = new byte[ReadSize];
        try
        {
            // A read of zero bytes means the output is closed and ends the loop.
            while (await this.terminal.Output.ReadAsync(buffer, token).ConfigureAwait(false) is var read and > 0)
            {
                // Copies the bytes read, because the buffer is reused for the next read while
                // scrollback and views keep the chunk.
                await this.DeliverAsync(buffer.AsSpan(..read).ToArray(), token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The plugin is unloading.
            return;
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
            // The consolidated exit reports the end of the shell.
        }

        ProcessExit ended;
        try
        {
            // Output can close before the process reports exit, so the exit is awaited separately.
            ended = await this.process.WaitForExitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }

        using (this.gate.EnterScope())
        {
            this.exit = ended;
        }
        // A process without an exit code completes with -1.
        this.completion.TrySetResult(ended.ExitCode ?? -1);
        this.Exited?.Invoke(this);
    }

    /// <summary>Stores the chunk and delivers it to every attachment in order.</summary>
    private async Task DeliverAsync(byte[] chunk, CancellationToken cancellationToken)
    {
        await this.delivery.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Output is stored before delivery, so a view attaching later replays it even when no
            // view is attached now.
            this.scrollback.Append(chunk);
            TerminalAttachment[] current;
            using (this.gate.EnterScope())
            {
                current = [.. this.attachments];
            }

            foreach (TerminalAttachment view in current)
            {
                using (this.gate.EnterScope())
                {
                    // A view detached during an earlier await in this loop is skipped.
                    if (!this.attachments.Contains(view))
                    {
                        continue;
                    }
                }
                try
                {
                    await view.Output(new TerminalChunk(chunk, Replay: false)).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // A failing attachment is dropped so it cannot stop the pump.
                    this.Detach(view);
                }
            }
        }
        finally
        {
            this.delivery.Release();
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S2930:\"IDisposables\" should be disposed", Justification = "Owns the pseudo-terminal session.")]
    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return at once, even before the first has
        // finished.
        if (Interlocked.Exchange(ref this.disposed, 1) != 0)
        {
            return;
        }
        using (this.gate.EnterScope())
        {
            // Views stop receiving output before the process is stopped.
            this.attachments.Clear();
        }

        // Closing the console asks the shell to stop contained processes; give it a moment before terminating.
        if (this.Exit is null)
        {
            try
            {
                await this.process.RequestStopAsync(CancellationToken.None).ConfigureAwait(false);
                // Waits at most StopGrace, two seconds, before forcing the stop.
                await this.process.WaitForExitAsync(CancellationToken.None).WaitAsync(StopGrace).ConfigureAwait(false);
            }
            catch (Exception error) when (error is TimeoutException or InvalidOperationException or IOException)
            {
                try
                {
                    await this.process.ForceStopAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception forced) when (forced is InvalidOperationException or IOException)
                {
                    // It ended on its own between the check and the request.
                }
            }
        }

        await this.process.DisposeAsync().ConfigureAwait(false);
        // Cancelled after the process is disposed so the pump leaves its read or its exit wait.
        await this.lifetime.CancelAsync().ConfigureAwait(false);
        // Has no effect when the pump already set a result, so waiters see either the exit code or
        // cancellation.
        this.completion.TrySetCanceled();
        try
        {
            // If the pump does not stop in time, its semaphores and token source are left
            // undisposed so it never touches disposed objects.
            await this.pump.WaitAsync(StopGrace).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The plugin is unloading; the pump terminates with its runtime.
            return;
        }

        this.lifetime.Dispose();
        this.delivery.Dispose();
        this.input.Dispose();
    }
}
