using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Diagnostics;
using Microsoft.Diagnostics.NETCore.Client;
using Serilog;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// One capture's evidence and the signal that its writing has finished.
/// </summary>
/// <param name="Paths">What one capture wrote, as the log names it for the reader. Written off the
/// gesture, so they are named rather than verified to exist.</param>
/// <param name="Completion">Completes once the evidence exists: samples written, the dump written,
/// or neither and why in the log.</param>
internal sealed record HangEvidenceCapture(IReadOnlyList<string> Paths, Task Completion);

/// <summary>
/// Captures a native sample and a managed dump when the gesture needs them.
/// </summary>
/// <remarks>
/// Each capture runs on its own background thread, off the observed thread and the UI thread, so
/// gathering the evidence cannot wedge on the block it explains.
/// </remarks>
internal sealed class HangEvidence : IHangEvidence
{
    private readonly string logDirectory;
    private readonly Guid runId;
    private readonly Serilog.ILogger logger;
    private readonly HangEvidenceRetention retention;
    private readonly INativeHangSampler sampler;
    private readonly Action<string>? writeDump;

    private int sequence;

    /// <param name="writeDump">Captures a managed dump to a path. When absent, a diagnostics client
    /// connected to this process writes it.</param>
    public HangEvidence(string logDirectory, Guid runId, Serilog.ILogger logger, HangEvidenceRetention retention,
        INativeHangSampler sampler, Action<string>? writeDump = null)
    {
        this.logDirectory = logDirectory;
        this.runId = runId;
        this.logger = logger;
        this.retention = retention;
        this.sampler = sampler;
        this.writeDump = writeDump;
    }

    /// <inheritdoc/>
    public HangEvidenceCapture Capture()
    {
        // The name the report owns: a second gesture names its own files rather than waiting out
        // this one, and the two captures' artifacts cannot collide.
        int number = Interlocked.Increment(ref sequence);
        // Run id plus an increasing number, e.g. "hang-<run>-2.dmp" and "hang-<run>-2.sample.txt",
        // sharing one stem for pruning.
        string stem = Path.Combine(logDirectory, $"hang-{runId:N}-{number}");
        // No sample path is named when the sampler is unavailable, so the returned paths list only
        // the dump.
        string? sample = sampler.IsAvailable ? stem + ".sample.txt" : null;
        string dump = stem + ".dmp";

        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try
            {
                // Returning here still runs the finally, so the capture completes and pruning
                // happens even when nothing was written.
                if (!RestrictDirectory())
                {
                    return;
                }

                if (sample is not null)
                {
                    sampler.Capture(Environment.ProcessId, sample);
                }

                WriteDump(dump);
            }
            finally
            {
                // Pruned after writing, so the new capture counts toward the newest kept and older
                // ones make room.
                retention.Prune();
                // TrySetResult and the asynchronous continuations keep waiters off this worker
                // thread.
                completion.TrySetResult();
            }
        })
        {
            IsBackground = true,
            Name = "Hang evidence"
        }.Start();

        IReadOnlyList<string> paths = sample is null ? [dump] : [sample, dump];
        return new HangEvidenceCapture(paths, completion.Task);
    }

    /// <summary>
    /// Whether the directory is private to the owning user, logging why not when it is not.
    /// </summary>
    /// <remarks>
    /// A failure skips the whole capture rather than writing under a directory the application
    /// could not secure: a private file in a listable one still says which runs happened, which is
    /// what the restriction exists to hide. The attempt is retried on each gesture, so a failure
    /// that clears lets the next one through.
    /// </remarks>
    private bool RestrictDirectory()
    {
        Exception? failure = retention.MakePrivate();
        if (failure is null)
        {
            return true;
        }

        logger.Error("Hang evidence in {LogDirectory} was not written: the directory could not be made private to its owner: {ErrorDetails}",
            logDirectory, LiveDiagnostics.ExceptionText(failure));
        return false;
    }

    private void WriteDump(string path)
    {
        try
        {
            if (writeDump is not null)
            {
                writeDump(path);
            }
            else
            {
                // Written from within the process itself through the diagnostics client; the final
                // false turns off its diagnostic logging.
                new DiagnosticsClient(Environment.ProcessId).WriteDump(DumpType.WithHeap, path, false);
            }

            logger.Information("Hang dump written to {DumpPath}", path);
        }
        catch (Exception exception)
        {
            // A dump failure is logged as a warning, not thrown, so the finally still prunes and
            // completes.
            logger.Warning("Hang dump {DumpPath} could not be written: {ErrorDetails}", path, LiveDiagnostics.ExceptionText(exception));
        }
    }
}
