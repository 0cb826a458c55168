namespace Taldenix.Agent.Host.Infrastructure;

using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

/// <summary>The libSystem interop the macOS host platform, restarter, and terminal attach all share — process and descriptor
/// control, durable file writes, and process-replacing execution — so no service re-declares the same external calls beside it.</summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
internal static class PosixInterop
{
	internal const int ReadOnly = 0;
	internal const int ReadWrite = 2;
	internal const int PermissionDenied = 1;
	internal const int NoSuchProcess = 3;

	internal static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);
	private const string Library = "/usr/lib/libSystem.B.dylib";
	private const uint RenameSwap = 2;
	// TIOCSCTTY: Linux numbers it apart from macOS.
	private static readonly ulong TakeTerminal = OperatingSystem.IsLinux() ? 0x540EUL : 536900705;
	private const int LocalLevel = 0;
	private const int PeerProcessOption = 2;

	[DllImport(Library, EntryPoint = "kill", SetLastError = true)]
	internal static extern int Kill(int processId, int signal);

	[DllImport(Library, EntryPoint = "getsid", SetLastError = true)]
	internal static extern int GetSessionId(int pid);

	[DllImport(Library, EntryPoint = "getpgid", SetLastError = true)]
	internal static extern int GetGroupId(int pid);

	[DllImport(Library, EntryPoint = "ioctl", SetLastError = true)]
	private static extern int IoctlNoArgument(int descriptor, ulong request);

	[DllImport(Library, EntryPoint = "dup", SetLastError = true)]
	internal static extern int Duplicate(SafeFileHandle handle);

	[DllImport(Library, EntryPoint = "dup", SetLastError = true)]
	internal static extern int DuplicateDescriptor(int descriptor);

	[DllImport(Library, EntryPoint = "dup2", SetLastError = true)]
	internal static extern int DuplicateTo(int descriptor, int target);

	[DllImport(Library, EntryPoint = "read", SetLastError = true)]
	internal static extern nint Read(SafeFileHandle handle, [Out] byte[] buffer, nuint length);

	[DllImport(Library, EntryPoint = "write", SetLastError = true)]
	internal static extern nint Write(SafeFileHandle handle, byte[] buffer, nuint length);

	[DllImport(Library, EntryPoint = "poll", SetLastError = true)]
	internal static extern int Poll(ref PollDescriptor descriptor, uint count, int timeout);

	[DllImport(Library, EntryPoint = "faccessat", SetLastError = true)]
	internal static extern int AccessAt(int directory, byte[] path, int mode, int flags);

	[DllImport(Library, EntryPoint = "open", SetLastError = true)]
	internal static extern int Open(byte[] path, int flags);

	[DllImport(Library, EntryPoint = "fsync", SetLastError = true)]
	internal static extern int FileSync(int descriptor);

	[DllImport(Library, EntryPoint = "close", SetLastError = true)]
	internal static extern int Close(int descriptor);

	[DllImport(Library, EntryPoint = "execv", SetLastError = true)]
	internal static extern int Execute(nint path, nint argv);

	[DllImport(Library, EntryPoint = "renamex_np", SetLastError = true)]
	private static extern int RenameExtended(byte[] from, byte[] to, uint flags);

	// Linux names the swap renameat2 with RENAME_EXCHANGE (also 2), relative to AT_FDCWD.
	[DllImport(Library, EntryPoint = "renameat2", SetLastError = true)]
	private static extern int RenameAt(int fromDirectory, byte[] from, int toDirectory, byte[] to, uint flags);
	private const int CurrentDirectory = -100;

	[DllImport(Library, EntryPoint = "realpath", SetLastError = true)]
	internal static extern nint RealPath([MarshalAs(UnmanagedType.LPUTF8Str)] string path, nint resolved);

	[DllImport(Library, EntryPoint = "free")]
	internal static extern void Free(nint pointer);

	[DllImport(Library, EntryPoint = "getuid", SetLastError = true)]
	internal static extern uint GetUserId();

	[DllImport(Library, EntryPoint = "geteuid")]
	internal static extern uint GetEffectiveUserId();

	[DllImport(Library, EntryPoint = "getpwuid", SetLastError = true)]
	internal static extern nint GetPasswordEntry(uint userId);

	[DllImport(Library, EntryPoint = "getsockopt", SetLastError = true)]
	private static extern int GetPeerProcess(nint socket, int level, int option, out int processId, ref uint length);

	[DllImport(Library, EntryPoint = "getpeereid", SetLastError = true)]
	private static extern int GetPeerIdentity(nint socket, out uint userId, out uint groupId);

	/// <summary>Flushes a directory's metadata to disk — on a crash the directory entries can be lost even when every file's
	/// contents survived, so a durable write lands the directory too once its files are in place.</summary>
	internal static void SyncDirectory(string directory)
	{
		// The trailing NUL is added by hand because the raw byte array is passed to open
		// unchanged, with no string marshalling.
		int handle = Open(System.Text.Encoding.UTF8.GetBytes(directory + "\0"), ReadOnly);
		if (handle < 0) throw new IOException($"Cannot open directory {directory} to sync it (errno {Marshal.GetLastPInvokeError()}).");
		try
		{
			// A failed sync is thrown rather than ignored, so a caller never counts a write as
			// durable when the directory entry may not have reached disk.
			if (FileSync(handle) != 0) throw new IOException($"Cannot sync directory {directory} (errno {Marshal.GetLastPInvokeError()}).");
		}
		finally
		{
			// Close runs even when the sync throws, so a failed sync never leaks the descriptor.
			Close(handle);
		}
	}

	/// <summary>Whether a process is running, by the ESRCH errno a dead pid reports to a null signal.</summary>
	internal static bool Alive(int pid) => Kill(pid, 0) == 0 || Marshal.GetLastPInvokeError() != NoSuchProcess;

	/// <summary>Blocks until a process has exited; returns at once when there is no such process.</summary>
	internal static void WaitForExit(int pid)
	{
		while (Alive(pid)) Thread.Sleep(PollInterval);
	}

	/// <summary>Replaces the current process image with the program at <paramref name="path"/>; control returns only on failure.</summary>
	internal static void Exec(string path, IReadOnlyList<string> argv)
	{
		// Every string is copied to unmanaged UTF-8 before the call, because execv reads C strings
		// that must stay in place until the image is replaced.
		nint program = Marshal.StringToCoTaskMemUTF8(path);
		nint[] arguments = new nint[argv.Count];
		// One slot more than the argument count holds the terminating null pointer that execv
		// needs to find the end of argv. For example, 3 arguments take 4 pointer slots.
		nint vector = Marshal.AllocHGlobal(IntPtr.Size * (argv.Count + 1));
		try
		{
			for (int i = 0; i < argv.Count; i++)
			{
				arguments[i] = Marshal.StringToCoTaskMemUTF8(argv[i]);
				Marshal.WriteIntPtr(vector, i * IntPtr.Size, arguments[i]);
			}
			// Without this null entry, execv would read past the last argument.
			Marshal.WriteIntPtr(vector, argv.Count * IntPtr.Size, 0);
			// A successful exec never returns, so this cleanup runs only when exec fails.
			Execute(program, vector);
		}
		finally
		{
			// Entries are still zero if an earlier copy threw, and freeing zero does nothing, so a
			// partly filled array is released safely.
			foreach (nint argument in arguments) Marshal.FreeCoTaskMem(argument);
			Marshal.FreeHGlobal(vector);
			Marshal.FreeCoTaskMem(program);
		}
	}

	/// <summary>Swaps two paths in one atomic rename, so neither ever answers to the other's name or goes missing in between.</summary>
	internal static int ExchangeNames(string first, string second) => OperatingSystem.IsLinux()
		? RenameAt(CurrentDirectory, System.Text.Encoding.UTF8.GetBytes(first + "\0"), CurrentDirectory, System.Text.Encoding.UTF8.GetBytes(second + "\0"), RenameSwap)
		: RenameExtended(System.Text.Encoding.UTF8.GetBytes(first + "\0"), System.Text.Encoding.UTF8.GetBytes(second + "\0"), RenameSwap);

	/// <summary>Opens the named terminal for both reading and writing; the descriptor is what a child process inherits as its own stdio.</summary>
	internal static int OpenTerminal(string tty) => Open(System.Text.Encoding.UTF8.GetBytes(tty + "\0"), ReadWrite);

	/// <summary>Makes the terminal behind a descriptor the calling process's own controlling terminal.</summary>
	internal static int TakeControllingTerminal(int descriptor) => IoctlNoArgument(descriptor, TakeTerminal);

	/// <summary>Reads who is connected on the other end of a socket — the peer's process id and the user it runs as — without
	/// trusting anything the peer sends about itself.</summary>
	internal static bool TryGetPeer(nint socket, out int processId, out uint userId)
	{
		uint size = sizeof(int);
		
		// Both lookups run before either result is judged, and a peer counts as proven only when
		// both succeed.
		int credentialOutcome = GetPeerProcess(socket, LocalLevel, PeerProcessOption, out int peerProcess, ref size);
		int identityOutcome = GetPeerIdentity(socket, out uint peerUser, out _);
		
		// A pid of zero or less is treated as unproven even when the call reports success.
		var proven = credentialOutcome == 0 && peerProcess > 0 && identityOutcome == 0;
		// On failure the outputs are 0 and all-bits-set. Callers have to check the return value,
		// since neither of these is a real peer.
		processId = proven ? peerProcess : 0;
		userId = proven ? peerUser : unchecked((uint)-1);
		return proven;
	}

	/// <summary>One descriptor's readiness asked of `poll`: the descriptor, the events watched for, and the events reported back.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct PollDescriptor
	{
		/// <summary>
		/// The field order and widths must match the native pollfd layout, because poll reads this
		/// struct in place.
		/// </summary>
		internal int Descriptor;
		internal short Events;
		internal short ReturnedEvents;
	}
}
