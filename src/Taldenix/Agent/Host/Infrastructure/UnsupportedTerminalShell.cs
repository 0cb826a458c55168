/*
 * Terminal shell for systems without one: Start always throws NotSupportedException and never
 * produces a start request.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed class UnsupportedTerminalShell : ITerminalShell
{
    internal const string Message = "This operating system has no terminal shell.";

    public ProcessStartRequest Start(string workingDirectory, string? temporaryDirectory, TerminalSize size) =>
        throw new NotSupportedException(Message);
}
