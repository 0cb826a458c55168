/*
 * Stands in as the command shell on systems without one: it reports the name "none" and throws on
 * any command.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed class UnsupportedCommandShell : ICommandShell
{
    internal const string Message = "This operating system has no command shell.";
    public string Name => "none";
    public string Instructions => Message;

    public IReadOnlyList<string> CommandLine(string command) => throw new NotSupportedException(Message);
}
