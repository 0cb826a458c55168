/*
 * Adapts a started Process to the IAntigravityCliSessionProcess interface by handing every
 * operation to a single CliSessionProcess built in the constructor. Callers write input, close it,
 * read output lines, then wait for exit or kill, all through that inner object.
 */
using System.Diagnostics;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed class AntigravityCliSessionProcess : IAntigravityCliSessionProcess
{
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216, the same figure as the runner's capture limit.
    /// </summary>
    internal const int MaximumLineCharacters = 16 * 1024 * 1024;
    /// <summary>
    /// Captured stderr is bounded to 64 * 1024 = 65,536 characters, far less than stdout.
    /// </summary>
    private const int MaximumStandardErrorCharacters = 64 * 1024;
    private readonly CliSessionProcess _process;

    public AntigravityCliSessionProcess(Process process)
    {
        // Every instance gets the same label and stderr bound, with truncateError set, so a caller
        // cannot change these per session.
        _process = new CliSessionProcess(
            process,
            "Antigravity CLI",
            MaximumStandardErrorCharacters,
            truncateError: true);
    }

    /// <summary>
    /// With newline set to false, text is sent as given, so a caller that needs a line ending must
    /// include it in text.
    /// </summary>
    public ValueTask WriteAsync(string text, CancellationToken cancellationToken = default) =>
        _process.WriteAsync(text, newline: false, cancellationToken);

    public void CloseInput() => _process.CloseInput();
    public ValueTask<string?> ReadLineAsync(CancellationToken cancellationToken = default) => _process.ReadLineAsync(cancellationToken);
    public Task<(int ExitCode, string StandardError)> WaitForExitAsync(CancellationToken cancellationToken = default) => _process.WaitForExitAsync(cancellationToken);
    public Task KillAsync() => _process.KillAsync();
    public ValueTask DisposeAsync() => _process.DisposeAsync();
}
