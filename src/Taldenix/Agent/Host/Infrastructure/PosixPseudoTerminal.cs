/*
 * Allocates a kernel pseudo-terminal pair through openpty, marks both descriptors close-on-exec,
 * switches the master to non-blocking mode and reads the slave's path with ttyname_r. Open returns
 * an instance whose Input and Output are separate PosixTerminalStream objects over duplicated
 * copies of the master descriptor, so the streams and this object each own a descriptor to close.
 * The caller hands the slave to a child, calls ReleaseSlave in the parent afterwards, may call
 * Resize at any time, and calls Dispose to close the slave, both streams and the master. Each
 * ioctl goes through one of two P/Invoke shapes chosen by StackVariadic.
 */
using System.Runtime.InteropServices;
using Taldenix.Agent.Sdk;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Owns a single kernel PTY pair and converts its master descriptor into UTF-8 byte streams.
/// </summary>
/// <remarks>
/// <para>
/// Termios defaults, ownership flags, and platform compatibility are non-goals. The caller must release the
/// slave in the parent after spawning the shell and dispose the entire object after the shell exits.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("macos"), System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class PosixPseudoTerminal : IPseudoTerminalDevice
{
    /// <summary>
    /// Master descriptor kept for Resize; the streams work on their own duplicates of it.
    /// </summary>
    private readonly SafeFileHandle master;
    /// <summary>
    /// Held until ReleaseSlave or Dispose; disposing it twice is harmless because SafeHandle
    /// disposal is idempotent.
    /// </summary>
    private readonly SafeFileHandle slave;
    private const string Library = "/usr/lib/libSystem.B.dylib";
    // The ioctl requests TIOCSWINSZ, FIOCLEX and FIONBIO: Linux numbers them apart from macOS.
    private static readonly int SetWindowSize = OperatingSystem.IsLinux() ? 0x5414 : unchecked((int)0x8008_7467);
    /// <summary>
    /// CloseOnExec sends this request with an unused WindowSize because Control always passes a
    /// third argument.
    /// </summary>
    private static readonly int CloseOnExecRequest = OperatingSystem.IsLinux() ? 0x5451 : unchecked((int)0x2000_6601);
    /// <summary>
    /// Typed nuint because SetNonBlocking passes it straight to the native request parameter,
    /// without the cast that Control applies.
    /// </summary>
    private static readonly nuint NonBlocking = OperatingSystem.IsLinux() ? 0x5421 : 0x8004_667E;
    // Only Apple's Arm64 convention passes the variadic argument on the stack.
    private static readonly bool StackVariadic = OperatingSystem.IsMacOS() && RuntimeInformation.ProcessArchitecture == Architecture.Arm64;

    /// <summary>
    /// Sequential layout mirrors the native window-size structure: rows, columns, then two fields
    /// that Dimensions leaves at zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WindowSize
    {
        internal ushort Rows;

        internal ushort Columns;

        internal ushort Width;

        internal ushort Height;
    }

    /// <summary>
    /// The name and termios pointers are passed as null by OpenPty, so no terminal attributes are
    /// set and only the window size is applied at allocation.
    /// </summary>
    [DllImport(Library, EntryPoint = "openpty", SetLastError = true)]
    private static extern int OpenPtyNative(out int master, out int slave, IntPtr name, IntPtr termios, ref WindowSize dimensions);

    /// <summary>
    /// No SetLastError: ttyname_r returns its error number directly, and Open reports that value
    /// instead of the last P/Invoke error.
    /// </summary>
    [DllImport(Library, CharSet = CharSet.Ansi, EntryPoint = "ttyname_r")]
    private static extern int TtyNameNative(SafeFileHandle handle, [Out] byte[] name, nuint length);

    [DllImport(Library, CharSet = CharSet.Ansi, EntryPoint = "ioctl", SetLastError = true)]
    private static extern int ControlX64(SafeFileHandle handle, nuint request, ref WindowSize dimensions);

    /// <summary>
    /// The six zero-valued nuint parameters use up the remaining argument registers before the
    /// pointer.
    /// </summary>
    [DllImport(Library, CharSet = CharSet.Ansi, EntryPoint = "ioctl", SetLastError = true)]
    private static extern int ControlArm64(SafeFileHandle handle, nuint request, nuint x2, nuint x3, nuint x4, nuint x5, nuint x6, nuint x7, ref WindowSize dimensions);

    [DllImport(Library, CharSet = CharSet.Ansi, EntryPoint = "ioctl", SetLastError = true)]
    private static extern int SetNonBlockingX64(SafeFileHandle handle, nuint request, ref int enabled);

    [DllImport(Library, CharSet = CharSet.Ansi, EntryPoint = "ioctl", SetLastError = true)]
    private static extern int SetNonBlockingArm64(SafeFileHandle handle, nuint request, nuint x2, nuint x3, nuint x4, nuint x5, nuint x6, nuint x7, ref int enabled);

    /// <summary>
    /// Initializes an allocated pseudo-terminal device.
    /// </summary>
    /// <param name="master">The parent-owned master descriptor.</param>
    /// <param name="slave">The child recipient released after spawning.</param>
    /// <param name="name">The allocated slave path.</param>
    /// <param name="input">The caller-owned UTF-8 parent writer.</param>
    /// <param name="output">The caller-owned UTF-8 parent reader.</param>
    private PosixPseudoTerminal(SafeFileHandle master, SafeFileHandle slave, string name, Stream input, Stream output)
    {
        this.master = master;
        this.slave = slave;
        Name = name;
        Input = input;
        Output = output;
    }

    /// <inheritdoc />
    public string Name { get; }

    /// <inheritdoc />
    public Stream Input { get; }

    /// <inheritdoc />
    public Stream Output { get; }

    /// <summary>
    /// Allocates a master/slave pseudo-terminal pair with explicit initial dimensions.
    /// </summary>
    internal static PosixPseudoTerminal Open(TerminalSize size)
    {
        WindowSize dimensions = Dimensions(size);
        if (OpenPty(out int masterDescriptor, out int slaveDescriptor, ref dimensions) != 0)
        {
            throw Error("allocate terminal");
        }

        // Both descriptors are wrapped as owning handles right away so the catch block below can
        // close them if any later step fails.
        SafeFileHandle master = new(masterDescriptor, true);
        SafeFileHandle slave = new(slaveDescriptor, true);
        Stream? input = null, output = null;
        try
        {
            // Close-on-exec stops these descriptors from staying open across an exec in any child
            // process the host starts.
            CloseOnExec(master);
            CloseOnExec(slave);
            // PosixTerminalStream relies on non-blocking mode: its reads and writes treat the
            // try-again error as a cue to poll rather than as a failure.
            if (SetNonBlocking(master) != 0)
            {
                throw Error("enable nonblocking terminal I/O");
            }

            // 1024 bytes bounds the slave path; ttyname_r returns a nonzero result if the path
            // does not fit.
            byte[] buffer = new byte[1024];
            int nameResult = TtyName(slave, buffer, (nuint)buffer.Length);
            if (nameResult != 0)
            {
                throw new IOException($"Could not resolve terminal name (errno {nameResult}).");
            }

            // Input writes to the master and Output reads from it; each gets its own duplicate
            // descriptor.
            input = StreamFor(master, FileAccess.Write);
            output = StreamFor(master, FileAccess.Read);
            // The name is decoded from the start of the buffer up to the first NUL byte written by
            // ttyname_r.
            return new(
                master,
                slave,
                System.Text.Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0)),
                input,
                output);
        }
        catch
        {
            // Everything created so far is disposed in reverse order of creation and the original
            // exception is rethrown; the null checks cover streams not yet created.
            input?.Dispose();
            output?.Dispose();
            slave.Dispose();
            master.Dispose();
            throw;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Idempotency is non-goal; the launcher calls this exactly once after the child has inherited the device.
    /// </remarks>
    public void ReleaseSlave() => slave.Dispose();

    /// <inheritdoc />
    public void Resize(TerminalSize size)
    {
        WindowSize dimensions = Dimensions(size);
        // Applied through the master descriptor; a failure surfaces as an IOException carrying the
        // errno.
        if (Control(master, SetWindowSize, ref dimensions) != 0)
        {
            throw Error("resize terminal");
        }
    }

    private static WindowSize Dimensions(TerminalSize size)
    {
        ArgumentNullException.ThrowIfNull(size);
        // Both dimensions must be positive and fit a ushort: 80 columns by 24 rows becomes Rows 24
        // and Columns 80, while 0 or 70000 in either throws before any native call.
        if (size.Columns is <= 0 or > ushort.MaxValue || size.Rows is <= 0 or > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(size), "Terminal dimensions must be between 1 and 65535.");
        return new()
        {
            Rows = (ushort)size.Rows,
            Columns = (ushort)size.Columns,
        };
    }

    private static PosixTerminalStream StreamFor(SafeFileHandle handle, FileAccess access)
    {
        // Each stream gets a duplicate, so disposing one stream closes only its own copy and the
        // master stays valid for Resize.
        int duplicate = PosixInterop.Duplicate(handle);
        if (duplicate < 0)
        {
            throw Error("duplicate terminal descriptor");
        }

        // Owned from here: on success the new stream takes ownership, otherwise the catch closes
        // it.
        SafeFileHandle ownership = new(duplicate, true);
        try
        {
            CloseOnExec(ownership);
            // PosixConstants.Current supplies the platform error numbers the stream compares
            // native results against.
            return new(ownership, access, PosixConstants.Current);
        }
        catch
        {
            ownership.Dispose();
            throw;
        }
    }

    private static void CloseOnExec(SafeFileHandle handle)
    {
        WindowSize unused = default;
        if (Control(handle, CloseOnExecRequest, ref unused) != 0)
        {
            throw Error("protect terminal descriptor inheritance");
        }
    }

    /// <summary>
    /// Must run right after the failing P/Invoke, before another interop call can overwrite the
    /// recorded error.
    /// </summary>
    private static IOException Error(string operation) =>
        new($"Could not {operation} (errno {Marshal.GetLastPInvokeError()}).");

    /// <inheritdoc />
    public void Dispose()
    {
        // Slave first (already closed if ReleaseSlave ran), then both streams with their
        // duplicates, and the master last.
        slave.Dispose();
        Input.Dispose();
        Output.Dispose();
        master.Dispose();
    }

    private static int OpenPty(out int master, out int slave, ref WindowSize dimensions) =>
        OpenPtyNative(out master, out slave, IntPtr.Zero, IntPtr.Zero, ref dimensions);

    private static int TtyName(SafeFileHandle handle, byte[] name, nuint length) =>
        TtyNameNative(handle, name, length);

    private static int SetNonBlocking(SafeFileHandle handle)
    {
        int value = 1;
        // Passes a pointer to 1 to enable non-blocking mode; the Arm64 overload fills six register
        // slots with zeros first.
        return !StackVariadic
            ? SetNonBlockingX64(handle, NonBlocking, ref value)
            : SetNonBlockingArm64(handle, NonBlocking, 0, 0, 0, 0, 0, 0, ref value);
    }

    /// <summary>
    /// The request is cast to uint so negative macOS values such as the resize request keep their
    /// bit pattern when widened to nuint.
    /// </summary>
    private static int Control(SafeFileHandle handle, int request, ref WindowSize dimensions) =>
        !StackVariadic
            ? ControlX64(handle, unchecked((uint)request), ref dimensions)
            : ControlArm64(handle, unchecked((uint)request), 0, 0, 0, 0, 0, 0, ref dimensions);
}
