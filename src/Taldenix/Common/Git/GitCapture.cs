/*
 * Runs a git child process to completion while feeding its stdin and draining stdout and stderr
 * into memory at the same time, then returns the exit result with the captured bytes. The writer,
 * both drains and the exit wait share one linked cancellation source, so a failure in any of them
 * cancels the rest. An optional timeout asks the process to stop and forces it after StopGrace. An
 * optional output limit is shared by both streams.
 */
using System.Diagnostics.CodeAnalysis;

namespace Taldenix.Common.Git;

internal sealed record GitRunOptions
{
    internal ReadOnlyMemory<byte> Input { get; init; }

    internal TimeSpan? Timeout { get; init; }

    internal int? OutputLimit { get; init; }
}

internal sealed record GitRunResult(GitExit Exit, byte[] Output, byte[] Errors, bool TimedOut = false, bool OutputLimitExceeded = false, long OutputBytes = 0);

internal static class GitCapture
{
    private const int ChunkSize = 4096;

    internal static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(5);

    internal static async Task<GitRunResult> CaptureAsync(IGitProcess process, GitRunOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(process);
        ArgumentNullException.ThrowIfNull(options);
        // A null Timeout means waiting with no deadline; a set one must be strictly positive.
        if (options.Timeout is {} positive) ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(positive, TimeSpan.Zero);
        // A limit of zero is accepted, and then every non-empty chunk is dropped.
        if (options.OutputLimit is {} bound) ArgumentOutOfRangeException.ThrowIfNegative(bound);
        using var capture = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var output = new MemoryStream(); using var errors = new MemoryStream();
        var limit = new Bound(options.OutputLimit, output, errors);
        var writing = WriteAsync(process.StandardInput, options.Input, capture);
        var stdout = DrainAsync(process.StandardOutput, output, limit, capture);
        var stderr = DrainAsync(process.StandardError, errors, limit, capture);
        var exiting = ExitAsync(process, capture);
        var timedOut = false;
        if (options.Timeout is {} limitTime)
        {
            // Other exceptions are swallowed only when the exit task or caller cancellation will
            // surface them again through the WhenAll below.
            try { await exiting.WaitAsync(limitTime, cancellationToken).ConfigureAwait(false); }
            catch (TimeoutException) { timedOut = true; await StopAsync(process, exiting).ConfigureAwait(false); }
            catch (Exception) when (exiting.IsCompleted || cancellationToken.IsCancellationRequested) { }
        }
        await Task.WhenAll(writing, stdout, stderr, exiting).ConfigureAwait(false);
        // With no limit the byte count is what was retained. With a limit it counts every byte
        // read, including dropped ones: with limit 10 and chunks of 8 and 5, 8 bytes are kept, 13
        // are reported and Exceeded is true.
        return new(await exiting.ConfigureAwait(false), output.ToArray(), errors.ToArray(), timedOut, limit.Exceeded, limit.Limit is null ? output.Length + errors.Length : limit.OutputBytes);
    }

    // Graceful when the tool can honour it, forced if it cannot inside the grace window.
    private static async Task StopAsync(IGitProcess process, Task<GitExit> exiting)
    {
        // Uses CancellationToken.None so stopping still goes ahead after the caller has cancelled.
        await process.RequestStopAsync(CancellationToken.None).ConfigureAwait(false);
        try { await exiting.WaitAsync(StopGrace).ConfigureAwait(false); }
        catch (TimeoutException) { await process.ForceStopAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) when (exiting.IsCompleted) { }
    }

    // A child that exits without draining its stdin must not strand us; closing releases it.
    private static async Task WriteAsync(Stream stdin, ReadOnlyMemory<byte> input, CancellationTokenSource capture)
    {
        // An IOException, such as a child that closed its stdin early, is not treated as a
        // failure.
        try { if (!input.IsEmpty) await stdin.WriteAsync(input, capture.Token).ConfigureAwait(false); }
        catch (IOException) { }
        catch { await capture.CancelAsync().ConfigureAwait(false); throw; }
        finally { stdin.Close(); }
    }

    private static async Task DrainAsync(Stream source, MemoryStream destination, Bound limit, CancellationTokenSource capture)
    {
        try
        {
            // The unbounded path bypasses Bound, so its counters stay zero, which is why the
            // result falls back to the stream lengths.
            if (limit.Limit is null) { await source.CopyToAsync(destination, capture.Token).ConfigureAwait(false); return; }
            var chunk = new byte[ChunkSize];
            int count;
            while ((count = await source.ReadAsync(chunk, capture.Token).ConfigureAwait(false)) > 0) limit.Keep(destination, chunk, count);
        }
        catch { await capture.CancelAsync().ConfigureAwait(false); throw; }
    }

    private static async Task<GitExit> ExitAsync(IGitProcess process, CancellationTokenSource capture)
    {
        try { return await process.WaitForExitAsync(capture.Token).ConfigureAwait(false); }
        catch { await capture.CancelAsync().ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// Holds one ceiling for both buffers and counts bytes read across both drains.
    /// </summary>
    private sealed class Bound(int? limit, MemoryStream output, MemoryStream errors)
    {
        private readonly object gate = new();
        internal int? Limit { get; } = limit;
        internal bool Exceeded { get; private set; }
        internal long OutputBytes { get; private set; }

        // Drains read concurrently, so the shared ceiling is enforced atomically.
        internal void Keep(MemoryStream destination, byte[] chunk, int count)
        {
            lock (gate)
            {
                OutputBytes += count;
                long retained = output.Length + errors.Length + count;
                // Only the offending chunk is dropped, so a later smaller chunk can still fit:
                // with limit 10 and 8 bytes retained, a 5-byte chunk is dropped but a following
                // 2-byte chunk is kept.
                if (retained > Limit) { Exceeded = true; return; }
                destination.Write(chunk, 0, count);
            }
        }
    }
}
