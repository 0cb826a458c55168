/*
 * Creates and owns a Windows pseudo console and the two pipes joining it to the host. Create makes
 * an input and an output pipe, passes the console-side ends to CreatePseudoConsole and wraps the
 * host-side ends as a write stream and a read stream. A lock serialises Resize and Close on the
 * native handle, and zero marks it closed.
 */
using Taldenix.Agent.Sdk;
using Microsoft.Win32.SafeHandles;
namespace Taldenix.Agent.Host.Platform;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsPseudoConsole : IDisposable
{
    /// <summary>
    /// Zero means closed; Resize then throws ObjectDisposedException.
    /// </summary>
    private nint console;
    private readonly SafeFileHandle consoleInput;
    private readonly SafeFileHandle consoleOutput;
    private readonly Lock gate = new();

    internal nint Handle => console;
    internal Stream Input { get; }
    internal Stream Output { get; }

    internal static WindowsPseudoConsole Create(TerminalSize size)
    {
        ArgumentNullException.ThrowIfNull(size);
        // The host writes to input while the console reads consoleInput; in the second pipe the
        // console writes consoleOutput and the host reads outputSelf.
        var (consoleInput, input) = WindowsProcessInterop.Pipe(inheritable: true);
        var (outputSelf, consoleOutput) = WindowsProcessInterop.Pipe(inheritable: false);
        try
        {
            var handle = WindowsProcessInterop.CreatePseudoConsole(Cells(size.Columns), Cells(size.Rows), consoleInput, consoleOutput);
            return new WindowsPseudoConsole(
                handle,
                consoleInput,
                consoleOutput,
                new FileStream(input, FileAccess.Write, 1, false),
                new FileStream(outputSelf, FileAccess.Read, 4096, false));
        }
        catch
        {
            // All four pipe handles are released if console creation fails, so a failed Create
            // leaks nothing.
            consoleInput.Dispose();
            input.Dispose();
            outputSelf.Dispose();
            consoleOutput.Dispose();
            throw;
        }
    }

    internal void ReleaseConsoleEnds()
    {
        consoleInput.Dispose();
        consoleOutput.Dispose();
    }

    internal void Resize(TerminalSize size)
    {
        ArgumentNullException.ThrowIfNull(size);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(console == 0, this);
            WindowsProcessInterop.ResizePseudoConsole(console, Cells(size.Columns), Cells(size.Rows));
        }
    }

    internal void Close()
    {
        lock (gate)
        {
            // Idempotent: the handle is closed at most once, and later calls do nothing.
            if (console != 0) WindowsProcessInterop.ClosePseudoConsoleHandle(console);
            console = 0;
        }
    }

    private WindowsPseudoConsole(nint console, SafeFileHandle consoleInput, SafeFileHandle consoleOutput, Stream input, Stream output)
    {
        this.console = console;
        this.consoleInput = consoleInput;
        this.consoleOutput = consoleOutput;
        Input = input;
        Output = output;
    }

    public void Dispose()
    {
        Close();
        ReleaseConsoleEnds();
        Input.Dispose();
        Output.Dispose();
    }

    /// <summary>
    /// Clamps to 1..32767 so the cast to short cannot wrap: 0 becomes 1 and 40000 becomes 32767.
    /// </summary>
    private static short Cells(int count) => (short)Math.Clamp(count, 1, short.MaxValue);
}
