using System.Collections.Frozen;
using System.Diagnostics;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

[System.Runtime.Versioning.SupportedOSPlatform("macos"), System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class PosixSandboxProbe
{
    internal static string LevelUnsupported(string sandboxName) => $"{sandboxName} does not support {{level}}.";

    /// <summary>
    /// Without a sandbox, no I/O modes are offered and each capability flag is false, with the
    /// unavailable reason passed through. Redirected pipes are offered under each name the host's
    /// callers ask for them by (core git asks for ReadOnlyRedirected, process runs for Redirected).
    /// </summary>
    internal static ProcessCapabilities ProcessCapabilitiesFor(SandboxCapabilities capabilities) =>
        new(
            (capabilities.IsAvailable
                ? new[] { ProcessIoMode.Pipes, ProcessIoMode.Redirected, ProcessIoMode.RedirectedPipe, ProcessIoMode.ReadOnlyRedirected, ProcessIoMode.PseudoTerminal }
                : Array.Empty<ProcessIoMode>()).ToFrozenSet(),
            capabilities.IsAvailable,
            capabilities.IsAvailable,
            capabilities.IsAvailable,
            capabilities,
            capabilities.UnavailableReason);

    /// <summary>
    /// Returns null when the probe exits with 0, and otherwise a reason to show the user; the
    /// caller owns the start settings.
    /// </summary>
    internal static string? Probe(ProcessStartInfo start, IProcessTable processTable, string sandboxName)
    {
        try
        {
            using Process probe = new() { StartInfo = start };
            probe.Start();
            // A hung probe gets two seconds and is then sent signal 9, so that the availability
            // check cannot block startup.
            if (!probe.WaitForExit(2000))
            {
                PosixProcessSignals.Signal(processTable, probe, 9, false);
                return $"The {sandboxName} availability probe timed out.";
            }

            return probe.ExitCode == 0 ? null : $"The {sandboxName} availability probe exited with {probe.ExitCode}.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return $"The {sandboxName} availability probe failed: {exception.Message}";
        }
    }
}
