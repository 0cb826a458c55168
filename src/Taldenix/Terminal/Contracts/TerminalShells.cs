/*
 * Declares the contract for terminal shells grouped by project: a caller starts a shell at a given
 * size, attaches an output callback to it, then writes input to it, resizes it and closes it by
 * shell id.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Taldenix.Terminal.Contracts;

public sealed record TerminalShellInfo(Guid Id, Guid ProjectId, string Title, DateTimeOffset Started, int? ExitCode);

public interface ITerminalAttachment : IAsyncDisposable
{
    Task<int> Exited { get; }
    Task ResyncAsync(CancellationToken cancellationToken);
}

public interface ITerminalShells
{
    IReadOnlyList<TerminalShellInfo> List(Guid projectId);
    Task<TerminalShellInfo> StartAsync(Guid projectId, int columns, int rows, CancellationToken cancellationToken);
    /// <summary>
    /// Output reaches the caller through the callback as byte chunks with a flag, and the returned
    /// attachment exposes the exit code as a task.
    /// </summary>
    Task<ITerminalAttachment> AttachAsync(Guid shellId, Func<ReadOnlyMemory<byte>, bool, ValueTask> output, CancellationToken cancellationToken);
    Task WriteAsync(Guid shellId, ReadOnlyMemory<byte> input, CancellationToken cancellationToken);
    Task ResizeAsync(Guid shellId, int columns, int rows, CancellationToken cancellationToken);
    Task CloseAsync(Guid shellId, CancellationToken cancellationToken);
}
