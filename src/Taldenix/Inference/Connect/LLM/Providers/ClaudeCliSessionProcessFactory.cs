/*
 * Starts a long-running Claude CLI session process and wraps it in ClaudeCliSessionProcess,
 * together with the shared exit tracker. Launch failures are handled as in the one-shot runner: a
 * false Start disposes the process and throws, and a Win32Exception becomes
 * ClaudeCliUnavailableException. All work is synchronous, so the returned task has already
 * completed.
 */
using System.Diagnostics;
using System.ComponentModel;
namespace Taldenix.Inference.Connect.LLM.Providers;
internal sealed class ClaudeCliSessionProcessFactory
    : IClaudeCliSessionProcessFactory
{
    ClaudeCliExits exits;
    public ClaudeCliSessionProcessFactory(ClaudeCliExits exits){ this.exits = exits; }
    public Task<IClaudeCliSessionProcess> StartAsync(
        ClaudeCliSessionInvocation invocation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        // Cancellation is checked only before launch; the token is not passed on to the session.
        cancellationToken.ThrowIfCancellationRequested();

        var process = new Process
        {
            StartInfo = CreateStartInfo(invocation)
        };
        try
        {
            if (!process.Start())
            {
                process.Dispose();
                throw new InvalidOperationException(
                    "The Claude CLI process did not start.");
            }
            return Task.FromResult<IClaudeCliSessionProcess>(
                new ClaudeCliSessionProcess(process, exits));
        }
        catch (Win32Exception exception)
        {
            process.Dispose();
            throw new ClaudeCliUnavailableException(
                invocation.Executable,
                exception);
        }
    }
    internal static ProcessStartInfo CreateStartInfo(
        ClaudeCliSessionInvocation invocation)
    {
        var start = CliProcessLauncher.CreateStartInfo(
            invocation.Executable,
            invocation.Arguments,
            invocation.WorkingDirectory);
        // These fixed environment values are set before the account settings are applied.
        start.Environment["DISABLE_COMPACT"] = "1";
        start.Environment["MAX_MCP_OUTPUT_TOKENS"] = "1000000";
        ClaudeCliEnvironment.Apply(start, invocation.AccountToken);
        return start;
    }
}
