/*
 * Records a stack sample of a hung process by running /usr/bin/sample against its process id and
 * writing the result to a file. Capture blocks until sample exits or the deadline passes. Every
 * outcome, including an exception, is logged rather than thrown.
 */
namespace Taldenix.Agent.Host.Desktop.Platform;

using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Diagnostics;
using Serilog;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;

/// <summary>Captures a native process hang with macOS' <c>/usr/bin/sample</c>.</summary>
[SupportedOSPlatform("macos")]
public sealed class MacNativeHangSampler : INativeHangSampler
{
    internal const string SampleTool = "/usr/bin/sample";
    /// <summary>
    /// SampleDeadline must stay above this duration, or sample would be stopped before it finished
    /// recording.
    /// </summary>
    internal const int SampleSeconds = 2;
    private static readonly TimeSpan SampleDeadline = TimeSpan.FromSeconds(22);
    private readonly ILogger logger;

    public MacNativeHangSampler(ILogger logger)
    {
        this.logger = logger;
    }

    public bool IsAvailable => File.Exists(SampleTool);

    public void Capture(int processId, string outputPath)
    {
        try
        {
            var arguments = new ProcessStartInfo(SampleTool)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The arguments go to sample in this order: process id, duration in seconds, -file and
            // the output path. ArgumentList passes each one as a single argument, so a path with
            // spaces stays intact.
            foreach (var argument in new[]
                     {
                         processId.ToString(CultureInfo.InvariantCulture),
                         SampleSeconds.ToString(CultureInfo.InvariantCulture),
                         "-file",
                         outputPath
                     })
            {
                arguments.ArgumentList.Add(argument);
            }

            using var sample = Process.Start(arguments)
                ?? throw new InvalidOperationException("sample did not start.");
            // Both pipes are read so that sample cannot block on a full output buffer; only the
            // error text is kept.
            sample.StandardOutput.ReadToEndAsync();
            var errors = sample.StandardError.ReadToEndAsync();
            // Once SampleDeadline has passed, sample is killed and only a warning is logged.
            if (!sample.WaitForExit(SampleDeadline))
            {
                sample.Kill();
                logger.Warning("Hang sample {SamplePath} did not finish within {Deadline} and was stopped",
                    outputPath, SampleDeadline);
                return;
            }

            if (sample.ExitCode != 0)
            {
                // The error text is waited on for at most one second; if it is not ready by then,
                // the warning carries an empty string.
                logger.Warning("Hang sample {SamplePath} failed with exit code {ExitCode}: {Errors}",
                    outputPath, sample.ExitCode, errors.Wait(TimeSpan.FromSeconds(1)) ? errors.Result.Trim() : string.Empty);
                return;
            }

            logger.Information("Hang sample written to {SamplePath}", outputPath);
        }
        catch (Exception error)
        {
            logger.Warning("Hang sample {SamplePath} could not be written: {ErrorDetails}",
                outputPath, LiveDiagnostics.ExceptionText(error));
        }
    }
}
