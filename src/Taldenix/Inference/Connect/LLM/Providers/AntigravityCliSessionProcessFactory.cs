/*
 * Builds and starts an OS process for the CLI, applies extra environment variables, and wraps it
 * as a session process, disposing the Process object on every start failure.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed class AntigravityCliSessionProcessFactory : IAntigravityCliSessionProcessFactory
{
    public IAntigravityCliSessionProcess Start(
        string executable,
        IReadOnlyList<string> arguments,
        string? workingDirectory,
        IReadOnlyDictionary<string, string> environment)
    {
        var process = new Process
        {
            StartInfo = CliProcessLauncher.CreateStartInfo(executable, arguments, workingDirectory)
        };

        // Applied before Start so the child sees them; existing keys are overwritten.
        foreach (var (key, value) in environment)
        {
            process.StartInfo.Environment[key] = value;
        }

        try
        {
            if (!process.Start())
            {
                // Disposed before throwing because no session object will own it.
                process.Dispose();
                throw new InvalidOperationException("The Antigravity CLI process did not start.");
            }

            return new AntigravityCliSessionProcess(process);
        }
        catch (Win32Exception exception)
        {
            // Start failures raised as Win32Exception are rethrown with the executable name
            // attached.
            process.Dispose();
            throw new AntigravityCliUnavailableException(executable, exception);
        }
    }
}
