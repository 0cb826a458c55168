using System.Diagnostics;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>
/// Commands to <c>/usr/bin/open</c>, called by its full path rather than through PATH. Unless the caller gives
/// the application the screen, <c>-g</c> opens the item without bringing that application to the front.
/// </summary>
internal static class MacOpenCommand
{
    /// <summary>
    /// The program's full path.
    /// </summary>
    internal const string Program = "/usr/bin/open";

    /// <summary>
    /// The start information for <c>open</c> with the given arguments. It captures standard error and adds
    /// <c>-g</c> unless the screen is given.
    /// </summary>
    internal static ProcessStartInfo Start(IReadOnlyList<string> arguments, bool giveScreen)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // Standard error is captured so RunAsync can put open's message into its failure. Standard
        // output is not redirected.
        var startInfo = new ProcessStartInfo(Program) { UseShellExecute = false, RedirectStandardError = true };
        if (!giveScreen)
        {
            // -g goes before the caller's arguments, where open reads its options.
            startInfo.ArgumentList.Add("-g");
        }

        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        return startInfo;
    }

    /// <summary>
    /// Runs the command with its standard error folded into the caller's failure, so a rejected request says so.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">The command did not start or exited with a nonzero code.</exception>
    internal static async Task RunAsync(IReadOnlyList<string> arguments, bool giveScreen, string failure, CancellationToken cancellationToken)
    {
        using var process = Process.Start(Start(arguments, giveScreen)) ?? throw new InvalidOperationException($"{failure}: {Program} did not start.");
        // Standard error is read to the end before waiting, so a full pipe cannot stall the child
        // while this waits for it to exit.
        string error = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        if (process.ExitCode != 0)
        {
            // An empty error text still throws, with only the failure prefix.
            throw new InvalidOperationException($"{failure}: {error.Trim()}");
        }
    }
}
