/*
 * Picks a PTY for the running OS: Windows gets WindowsPty, Linux and macOS share UnixPty, others
 * throw.
 */
using System;
using TeltaLia.Terminal.Pty.Unix;
using TeltaLia.Terminal.Pty.Windows;

namespace TeltaLia.Terminal;

public sealed class DefaultPtyFactory : IPtyFactory
{
    /// <summary>
    /// Each call builds a new instance, with nothing cached between calls.
    /// </summary>
    public IPty Create()
    {
        if (OperatingSystem.IsWindows())
            return new WindowsPty();

        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
            return new UnixPty();

        throw new PlatformNotSupportedException("No PTY implementation available for this platform.");
    }
}
