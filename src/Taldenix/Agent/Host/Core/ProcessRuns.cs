/*
 * Runs a started process to completion over redirected streams, writing the given input and
 * collecting standard output and error into byte arrays, which it returns with the exit and a
 * timed-out flag. Writing, both drains and the exit wait run at once on one linked cancellation
 * source, so a failure in any of them cancels the others. On timeout the process is asked to stop,
 * and it is forced to stop after a five-second grace.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core;

internal static class ProcessRuns
{
	private static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(5);

	internal static async Task<ProcessRunResult> RunAsync(IProcessAccess processes, ProcessRunRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(processes);
		ArgumentNullException.ThrowIfNull(request);
		ArgumentNullException.ThrowIfNull(request.Start);
		if (request.Start.IoMode != ProcessIoMode.Redirected)
			throw new ArgumentException("A command run to completion needs redirected input and output.", nameof(request));
		// A zero or negative timeout is rejected, and a null timeout means the run waits without
		// limit.
		if (request.Timeout is { } timeout)
			ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero, nameof(timeout));
		cancellationToken.ThrowIfCancellationRequested();
		await using var process = await processes.StartAsync(request.Start, cancellationToken).ConfigureAwait(false);
		return await CaptureAsync(process, request.Input, request.Timeout, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Feeds an already running process and collects its output and exit code. On timeout it asks the process to stop first and forces it only when it will not, and standard input is always closed so a process reading to its end is not left waiting.</summary>
	private static async Task<ProcessRunResult> CaptureAsync(IProcessSession process, ReadOnlyMemory<byte> input, TimeSpan? timeout, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(process);
		using var capture = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		using var output = new MemoryStream();
		using var errors = new MemoryStream();
		// All four tasks start before any is awaited, so a child that blocks while writing a full
		// output pipe can still make progress while its input is fed.
		var writing = WriteAsync(process.StandardInput, input, capture);
		var stdout = DrainAsync(process.StandardOutput, output, capture);
		var stderr = DrainAsync(process.StandardError, errors, capture);
		var exiting = ExitAsync(process, capture);
		var timedOut = false;
		if (timeout is { } limit)
		{
			// Only the exit is timed. A failed exit or a cancelled caller token is swallowed here
			// and then surfaces from the WhenAll below.
			try { await exiting.WaitAsync(limit, cancellationToken).ConfigureAwait(false); }
			catch (TimeoutException)
			{
				timedOut = true;
				await StopAsync(process, exiting).ConfigureAwait(false);
			}
			catch (Exception) when (exiting.IsCompleted || cancellationToken.IsCancellationRequested)
			{
			}
		}
		// WhenAll rethrows a failure from any of the tasks, so a failed drain or write fails the
		// whole run.
		await Task.WhenAll(writing, stdout, stderr, exiting).ConfigureAwait(false);
		return new ProcessRunResult(await exiting.ConfigureAwait(false), output.ToArray(), errors.ToArray(), timedOut);
	}

	private static async Task StopAsync(IProcessSession process, Task<ProcessExit> exiting)
	{
		// The stop calls pass None so that stopping still goes ahead after the caller has
		// cancelled.
		await process.RequestStopAsync(CancellationToken.None).ConfigureAwait(false);
		try { await exiting.WaitAsync(StopGrace).ConfigureAwait(false); }
		catch (TimeoutException) { await process.ForceStopAsync(CancellationToken.None).ConfigureAwait(false); }
		catch (Exception) when (exiting.IsCompleted) { }
	}

	private static async Task WriteAsync(Stream stdin, ReadOnlyMemory<byte> input, CancellationTokenSource capture)
	{
		try
		{
			// An IOException from the write is ignored, and any other failure cancels the other
			// tasks. The finally block closes standard input either way, so the child sees the end
			// of its input.
			if (!input.IsEmpty)
				await stdin.WriteAsync(input, capture.Token).ConfigureAwait(false);
		}
		catch (IOException)
		{
		}
		catch
		{
			await capture.CancelAsync().ConfigureAwait(false);
			throw;
		}
		finally { stdin.Close(); }
	}

	private static async Task DrainAsync(Stream source, Stream destination, CancellationTokenSource capture)
	{
		try { await source.CopyToAsync(destination, capture.Token).ConfigureAwait(false); }
		catch
		{
			await capture.CancelAsync().ConfigureAwait(false);
			throw;
		}
	}

	private static async Task<ProcessExit> ExitAsync(IProcessSession process, CancellationTokenSource capture)
	{
		try { return await process.WaitForExitAsync(capture.Token).ConfigureAwait(false); }
		catch
		{
			await capture.CancelAsync().ConfigureAwait(false);
			throw;
		}
	}
}
