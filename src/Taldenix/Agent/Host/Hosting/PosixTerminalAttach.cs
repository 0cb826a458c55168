namespace Taldenix.Agent.Host.Hosting;

using System.Collections.Generic;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Infrastructure;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Moves the process onto a terminal and becomes the program run there.
/// </summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
public sealed class PosixTerminalAttach : ITerminalAttach
{
    /// <inheritdoc />
    public int AttachAndExec(string tty, string program, IReadOnlyList<string> arguments)
    {
        // Order matters: the new session must be the one that may take the
        // terminal, and descriptors 0-2 must be the terminal before exec.
        int fd = PosixInterop.OpenTerminal(tty);
        if (fd < 0)
        {
            return 127;
        }

        if (PosixInterop.TakeControllingTerminal(fd) != 0)
        {
            return 127;
        }

        // One byte on the original stdout tells the waiting side the terminal is taken; it must be
        // written before fd 1 is replaced by the terminal.
        byte[] ready = "R"u8.ToArray();
        // ownsHandle false: disposing this wrapper must not close descriptor 1.
        using (SafeFileHandle standardOutput = new(new nint(1), ownsHandle: false))
        {
            if (PosixInterop.Write(standardOutput, ready, (nuint)ready.Length) != ready.Length)
            {
                return 127;
            }
        }

        if (PosixInterop.DuplicateTo(fd, 0) < 0
            || PosixInterop.DuplicateTo(fd, 1) < 0
            || PosixInterop.DuplicateTo(fd, 2) < 0)
        {
            return 127;
        }

        // If the terminal opened as 0-2 it is one of the standard descriptors and must stay open;
        // otherwise the extra copy is closed so it does not leak into the exec'd program.
        if (fd > 2)
        {
            PosixInterop.Close(fd);
        }

        PosixInterop.Exec(program, [program, .. arguments]);
        // Reached only when exec fails.
        return 127;
    }
}
