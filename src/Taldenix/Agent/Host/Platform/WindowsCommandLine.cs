using Taldenix.LocalServices.Platform.Windows;

namespace Taldenix.Agent.Host.Platform;

/// <summary>The one command line a Windows process receives, built from a program and its arguments.</summary>
internal static class WindowsCommandLine
{
    /// <summary>
    /// Joins the program and its arguments, each quoted so the child's argument parser reads it back
    /// as one argument (the rules of the local service launch).
    /// </summary>
    internal static string Join(string executable, IEnumerable<string> arguments)
        => string.Join(' ', arguments.Prepend(executable).Select(WindowsDetachedLauncher.QuoteArgument));
}
