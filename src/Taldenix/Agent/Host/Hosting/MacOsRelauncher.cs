namespace Taldenix.Agent.Host.Hosting;

using System.Collections.Generic;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Waits for the old process to exit and then starts the application again:
/// a first launch goes through open, a relaunch executes the target in place
/// of this process with the given arguments.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacOsRelauncher : IRelauncher
{
    internal const string Open = "/usr/bin/open";

    /// <inheritdoc />
    public int WaitThenLaunch(
        int pid,
        RelaunchKind kind,
        string target,
        IReadOnlyList<string> arguments)
    {
        // Blocks until the old process exits, so the new instance never overlaps it.
        PosixInterop.WaitForExit(pid);

        if (kind == RelaunchKind.Open)
        {
            // -n: open starts a new instance even when one is already running.
            PosixInterop.Exec(Open, [Open, "-n", target]);
        }
        else
        {
            // The target is repeated as argv[0], as exec expects the program name first.
            PosixInterop.Exec(target, [target, .. arguments]);
        }

        // Exec only returns on failure; 127 follows the shell convention for a command that could
        // not be run.
        return 127;
    }
}
