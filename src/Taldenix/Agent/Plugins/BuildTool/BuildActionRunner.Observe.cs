/*
 * Watches one running build step until it ends or the run's token is cancelled. Two drain tasks
 * copy standard output and standard error into one bounded channel. The single reader reassembles
 * each stream's chunks into whole lines, and every line is logged, added to the run's output and
 * classified. When the channel completes, the exit code and the classification flags decide the
 * step's state; on cancellation the process is stopped through StopOwnedAsync.
 */
using System.Text;
using System.Threading.Channels;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.BuildTool;

internal sealed partial class BuildActionRunner
{
    /// <summary>
    /// Follows a started step to its end: both output streams are drained into one channel, each whole line is
    /// logged, kept in the run's tail and classified, and a stop of the run stops the process.
    /// </summary>
    async Task<ProcessRun> ObserveAsync(BuildRun run, int index, IProcessSession process, Stream standardOutput, Stream standardError,
        RunLog log, CancellationToken token)
    {
        // The bound of 64 makes the drains wait when line handling falls behind.
        var output = Channel.CreateBounded<BuildOutputChunk>(new BoundedChannelOptions(64) { SingleReader = true });
        var drains = Task.WhenAll(
            DrainAsync(standardOutput, "stdout", output.Writer),
            DrainAsync(standardError, "stderr", output.Writer));
        // Completes the channel once both streams end; a faulted drain completes it with that
        // exception, which the reader loop then throws.
        _ = drains.ContinueWith(done => output.Writer.TryComplete(done.Exception), TaskScheduler.Default);
        // Started before reading and with no token, so the exit is observed regardless; the wait
        // is tied to the token only further down.
        var exited = process.WaitForExitAsync(CancellationToken.None);
        var noTestsMatched = false;
        var failsStep = false;
        Dictionary<string, StringBuilder> partial = new(StringComparer.Ordinal);

        async Task LineAsync(string channel, string line)
        {
            await log.LineAsync(index, channel, line).ConfigureAwait(false);
            run.Output(channel, line);
            var classified = DotnetOutputClassifier.Classify(index, line);
            if (classified.Diagnostic is { } diagnostic) run.Diagnostic(diagnostic);
            // Both flags only ever turn on, so one matching line anywhere in the output sets them
            // for the whole step.
            noTestsMatched |= classified.NoTestsMatched;
            failsStep |= classified.FailsStep;
        }

        try
        {
            await foreach (var chunk in output.Reader.ReadAllAsync(token).ConfigureAwait(false))
            {
                if (!partial.TryGetValue(chunk.Channel, out var pending)) partial[chunk.Channel] = pending = new StringBuilder();
                pending.Append(chunk.Text);
                var text = pending.ToString();
                var end = text.LastIndexOf('\n');
                if (end < 0) continue;
                // Keeps the text after the last newline for the next chunk: "ab" pending plus
                // "c\nde\nf" yields lines "abc" and "de" and leaves "f".
                pending.Clear().Append(text, end + 1, text.Length - end - 1);
                foreach (var line in text[..end].Split('\n'))
                    await LineAsync(chunk.Channel, line.TrimEnd('\r')).ConfigureAwait(false);
            }
            // A last line without a line break still counts.
            foreach (var (channel, pending) in partial)
                if (pending.Length > 0) await LineAsync(channel, pending.ToString().TrimEnd('\r')).ConfigureAwait(false);
            var exit = await exited.WaitAsync(token).ConfigureAwait(false);
            // A zero exit still fails when a classified line failed the step; a null exit code
            // fails and passes on the exit's diagnostic.
            var state = exit.ExitCode == 0 && !failsStep ? "succeeded" : "failed";
            return new ProcessRun(state, exit.ExitCode, true, exit.ExitCode is null ? exit.Diagnostic : null, noTestsMatched);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            var (_, settled) = await StopOwnedAsync(process).ConfigureAwait(false);
            // The settled value here comes from StopOwnedAsync, where a normal end always passes
            // true.
            return new ProcessRun("cancelled", null, settled, null, noTestsMatched);
        }
    }
}
