/*
 * Launches a service executable on Linux as a detached child in its own session, after checking
 * the launch plan and the installed binary. Start validates the paths and checks the executable's
 * file type, permissions, owner and SHA-256 digest through one opened handle. It then opens an
 * append-only startup log and builds NULL-terminated argv and envp arrays in native memory. Spawn
 * attributes and file actions give the child a new session, an empty signal mask, default handling
 * for four termination signals, / as working directory, /dev/null as stdin, the log as stdout and
 * stderr, and optionally the package pin at descriptor 3. A background task polls waitpid to
 * report the exit.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.Linux;

/// <summary>Starts Linux service hosts in a new session without retaining a shell-owned pipe.</summary>
internal static class LinuxDetachedLauncher
{
    /// <summary>Starts a validated service launch plan as a direct POSIX child.</summary>
    public static DetachedServiceProcess Start(ServiceLaunchSpec spec)
    {
        // Passing no pin leaves descriptor 3 closed in the child and adds none of the package
        // variables to its environment.
        return Start(spec, packagePin: null);
    }

    /// <summary>Starts a validated service launch plan with a package pin inherited by the detached child as a file descriptor.</summary>
    public static DetachedServiceProcess Start(ServiceLaunchSpec spec, ServicePackagePin? packagePin)
    {
        LinuxNative.RequirePlatform();
        ArgumentNullException.ThrowIfNull(spec);
        ValidateAbsolute(spec.ExecutablePath);
        ValidateAbsolute(spec.UserHome);
        ValidateAbsolute(spec.ScratchDirectory);
        ArgumentNullException.ThrowIfNull(spec.Arguments);
        // The digest must be exactly 64 hex characters, the length of a SHA-256 value in hex; case
        // is not checked here because the later comparison ignores it.
        if (spec.ExecutableSha256 is not { Length: 64 } || !spec.ExecutableSha256.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("The installed executable needs a SHA256 identity.", nameof(spec));
        }

        using PinReference? activePin = packagePin is null ? null : new PinReference(packagePin, spec);
        using LinuxPrivateDirectory scratch = LinuxPrivateDirectory.OpenOrCreate(spec.ScratchDirectory);
        using SafeFileHandle executable = LinuxPrivateDirectory.OpenPath(spec.ExecutablePath, false, false);
        // Status is read from the handle already opened, so the checks below and the digest read
        // both look at the same open file.
        if (LinuxNative.Fstat(executable, out LinuxNative.FileStatus executableStatus) != 0)
        {
            throw LinuxNative.Error("inspect installed executable", Marshal.GetLastPInvokeError());
        }
        // The file type bits must mark a regular file, the group and other write bits must both be
        // clear, at least one execute bit must be set, and the owner must be user 0 or the current
        // effective user; failing any one of these throws.
        if ((executableStatus.Mode & 0xF000U) != 0x8000U
            || (executableStatus.Mode & 0x12U) != 0
            || (executableStatus.Mode & 0x49U) == 0
            || executableStatus.UserId != 0 && executableStatus.UserId != LinuxNative.EffectiveUserId())
        {
            throw new UnauthorizedAccessException("The installed executable must be a trusted regular executable without group/other write permission.");
        }

        using (FileStream executableStream = new(executable, FileAccess.Read))
        {
            // The whole file is hashed from the same handle and compared ignoring case, so a
            // lowercase registered digest matches the uppercase output of Convert.ToHexString.
            if (!string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(executableStream)), spec.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The installed service executable does not match its registered digest.");
            }
        }

        ValidateAbsolute(spec.StartupOutputPath);
        // The mode argument is zero and no create flag is set, so the startup output file must
        // already exist; close-on-exec keeps this descriptor out of the child except through the
        // explicit duplication onto stdout and stderr below.
        int sinkDescriptor = LinuxNative.Open(
            spec.StartupOutputPath,
            1 /* O_WRONLY */ | 1024 /* O_APPEND */ | LinuxNative.NoFollow | 524288 /* O_CLOEXEC */,
            0);
        if (sinkDescriptor < 0)
        {
            throw LinuxNative.Error("open startup output", Marshal.GetLastPInvokeError());
        }

        using SafeFileHandle startupSink = new(sinkDescriptor, ownsHandle: true);
        // InspectPrivate checks the sink before the child is given it; its returned status is not
        // used here.
        LinuxNative.InspectPrivate(startupSink, directory: false);

        string executablePath = spec.ExecutablePath;
        IReadOnlyList<string> serviceArguments = spec.Arguments;
        int argumentCount = 0;
        // Slot 0 of argv carries the executable path, so a plan with two arguments yields a
        // three-entry array, and NativeStrings adds the NULL terminator.
        string[] argumentStrings = new string[1 + serviceArguments.Count];
        argumentStrings[argumentCount++] = executablePath;
        foreach (string argument in serviceArguments)
        {
            argumentStrings[argumentCount++] = argument;
        }

        using NativeStrings arguments = new(argumentStrings);
        // argumentCount is reused as the number of fixed environment entries: HOME, TMPDIR, PATH
        // and LANG fill slots 0 to 3 through the span before any optional entry is appended.
        argumentCount = 4;
        List<string> environmentStrings = new(argumentCount);
        CollectionsMarshal.SetCount(environmentStrings, argumentCount);
        Span<string> environment = CollectionsMarshal.AsSpan(environmentStrings);
        environment[0] = "HOME=" + spec.UserHome;
        // TMPDIR gets a trailing slash, so a scratch directory /var/x becomes TMPDIR=/var/x/.
        environment[1] = "TMPDIR=" + spec.ScratchDirectory + "/";
        environment[2] = "PATH=/usr/bin:/bin:/usr/sbin:/sbin";
        environment[3] = "LANG=en_US.UTF-8";
        const string packageFileDescriptor = "TALDENIX_SERVICE_PACKAGE_FD";
        const int servicePackageDescriptor = 3;
        List<string> environmentBuilder = environmentStrings;
        // Only a non-empty runtime directory from this process's environment is passed on; the
        // rest of the parent's environment is dropped.
        string? runtimeDirectory = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        if (!string.IsNullOrEmpty(runtimeDirectory))
        {
            environmentBuilder.Add("XDG_RUNTIME_DIR=" + runtimeDirectory);
        }
        if (packagePin is not null)
        {
            // With a pin, the child learns that descriptor 3 holds the package lease, along with
            // the build digest and cache path; this number must match the target of the
            // duplication below.
            environmentBuilder.Add($"{packageFileDescriptor}={servicePackageDescriptor}");
            environmentBuilder.Add("TALDENIX_SERVICE_PACKAGE_DIGEST=" + packagePin.BuildDigest);
            environmentBuilder.Add("TALDENIX_SERVICE_PACKAGE_CACHE=" + packagePin.CachePath);
        }

        using NativeStrings environmentArray = new(environmentBuilder.ToArray());
        using SpawnAttributes attributes = new();
        using SpawnActions actions = new();

        const short resetFlags = 0x80 | 0x08 | 0x04; // POSIX_SPAWN_SETSID | POSIX_SPAWN_SETSIGMASK | POSIX_SPAWN_SETSIGDEF
        LinuxSpawn.Check(LinuxSpawn.SetFlags(attributes.Value, resetFlags), "set detached spawn flags");
        using NativeBuffer signals = new(128);
        // The buffer is still all zero here, so the child's mask is empty; the bits are written
        // only afterwards, for the default-disposition set, and 128 bytes fit a glibc sigset_t.
        LinuxSpawn.Check(LinuxSpawn.SetSignalMask(attributes.Value, signals.Value), "clear inherited signal mask");
        // Bit n-1 stands for signal n, so shifts 0, 1, 12 and 14 select signals 1, 2, 13 and 15.
        Marshal.WriteInt64(signals.Value, (1L << 0) | (1L << 1) | (1L << 12) | (1L << 14)); // SIGHUP, SIGINT, SIGPIPE, SIGTERM
        LinuxSpawn.Check(LinuxSpawn.SetSignalDefaults(attributes.Value, signals.Value), "reset termination signals");
        LinuxSpawn.Check(LinuxSpawn.ChangeDirectory(actions.Value, "/"), "set service working directory");
        // Descriptor 0 becomes /dev/null opened with flags 0 (read-only), so the service never
        // reads from whatever launched the host.
        LinuxSpawn.Check(LinuxSpawn.OpenDescriptor(actions.Value, 0, "/dev/null", 0, 0), "detach service stdin");
        LinuxSpawn.Check(LinuxSpawn.DuplicateDescriptor(actions.Value, startupSink, 1), "capture startup stdout");
        LinuxSpawn.Check(LinuxSpawn.DuplicateDescriptor(actions.Value, startupSink, 2), "capture startup stderr");
        if (packagePin is not null)
        {
            // The lease descriptor is duplicated onto 3 in the child; PinReference holds a
            // reference on it so it stays open until Start returns.
            LinuxSpawn.Check(LinuxSpawn.DuplicateDescriptor(actions.Value, ((LinuxFileLease)packagePin.Lease).Descriptor, servicePackageDescriptor), "inherit package pin");
        }
        // Descriptors from 3 upward are closed, or from 4 when 3 carries the pin, so the child
        // keeps only stdin, stdout, stderr and at most the pin.
        LinuxSpawn.Check(LinuxSpawn.CloseFrom(actions.Value, packagePin is null ? 3 : 4), "close inherited descriptors");
        // The child's pid comes back through the out parameter; the native arrays, attributes and
        // the parent's copies of the sink and pin reference are released when Start returns.
        LinuxSpawn.Check(LinuxSpawn.Spawn(out int childPid, spec.ExecutablePath, actions.Value, attributes.Value, arguments.Pointer, environmentArray.Pointer), "spawn service");

        // Reaping starts at once and is handed back with the pid, so the ended child is collected
        // by waitpid without any further call.
        return new DetachedServiceProcess(childPid, ReapAsync(childPid));
    }

    /// <summary>
    /// Polls waitpid without blocking every 100 ms: a return of 0 means the child still runs, the
    /// pid means it ended, and a negative result other than EINTR throws. The low seven status bits
    /// hold the terminating signal; when they are zero, the exit code sits in bits 8 to 15, so
    /// status 0x0300 gives exit code 3 and status 9 gives signal 9 with no exit code.
    /// </summary>
    private static async Task<ServiceProcessExit> ReapAsync(int pid)
    {
        while (true)
        {
            int waited = LinuxSpawn.WaitPid(pid, out int status, 1 /* WNOHANG */);
            if (waited == pid)
            {
                int signal = status & 0x7F;
                return new ServiceProcessExit(pid, signal == 0 ? (status >> 8) & 0xFF : null, signal == 0 ? null : signal);
            }
            if (waited < 0)
            {
                int error = Marshal.GetLastPInvokeError();
                if (error != 4) // EINTR
                {
                    throw LinuxNative.Error("reap service", error);
                }
            }
            await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rejects null, blank and non-rooted paths, embedded NUL, and any . or .. segment, so
    /// /opt/app/../bin fails while /opt/app/bin passes; empty segments from doubled slashes are
    /// allowed.
    /// </summary>
    private static void ValidateAbsolute(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!Path.IsPathFullyQualified(path) || path.Contains('\0') || path.Split('/').Any(part => part is "." or ".."))
        {
            throw new ArgumentException("Service launch paths must be absolute and contain no traversal components.", nameof(path));
        }
    }

    /// <summary>
    /// Checks that the pin is held and names the same executable path (exact match) and digest
    /// (ignoring case) as the launch. It then takes a SafeHandle reference on the lease descriptor
    /// so the handle cannot be closed while the spawn actions point at it; Dispose releases that
    /// reference once.
    /// </summary>
    private sealed class PinReference : IDisposable
    {
        private readonly SafeFileHandle descriptor;
        private bool retained;

        public PinReference(ServicePackagePin pin, ServiceLaunchSpec spec)
        {
            if (!pin.IsHeld
                || !string.Equals(spec.ExecutablePath, pin.ExecutablePath, StringComparison.Ordinal)
                || !string.Equals(spec.ExecutableSha256, pin.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The registered launch must match its held package pin.");
            }

            descriptor = ((LinuxFileLease)pin.Lease).Descriptor;
            descriptor.DangerousAddRef(ref retained);
        }

        public void Dispose()
        {
            if (retained)
            {
                // Clearing the flag first makes a second Dispose a no-op.
                retained = false;
                descriptor.DangerousRelease();
            }
        }
    }

    private sealed class NativeStrings : IDisposable
    {
        private readonly IntPtr[] strings;

        public NativeStrings(string[] values)
        {
            // At most 64 entries, no null or NUL-containing entry, and at most 32 KiB of UTF-8
            // counting one terminator byte per string; for example ["/bin/x", "-v"] counts 7 + 3 =
            // 10 bytes.
            if (values.Length > 64 || values.Any(value => value is null || value.Contains('\0')) || values.Sum(value => System.Text.Encoding.UTF8.GetByteCount(value) + 1L) > 32 * 1024)
            {
                throw new ArgumentException("The registered launch arguments exceed their bounds.", nameof(values));
            }

            strings = new IntPtr[values.Length];
            // The pointer array has one extra slot for the terminating null, so three strings need
            // 4 × IntPtr.Size bytes.
            Pointer = Marshal.AllocHGlobal((values.Length + 1) * IntPtr.Size);
            try
            {
                for (int index = 0; index < values.Length; index++)
                {
                    strings[index] = Marshal.StringToCoTaskMemUTF8(values[index]);
                    Marshal.WriteIntPtr(Pointer, index * IntPtr.Size, strings[index]);
                }
                Marshal.WriteIntPtr(Pointer, values.Length * IntPtr.Size, IntPtr.Zero);
            }
            catch
            {
                // If an allocation fails partway, entries not yet filled are still zero and
                // Dispose skips them, then frees the pointer array.
                Dispose();
                throw;
            }
        }

        public IntPtr Pointer { get; }

        public void Dispose()
        {
            foreach (IntPtr value in strings)
            {
                if (value != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(value);
                }
            }
            Marshal.FreeHGlobal(Pointer);
        }
    }

    private sealed class SpawnAttributes : IDisposable
    {
        private readonly NativeBuffer buffer = new(336); // posix_spawnattr_t is 336 bytes on glibc/x64; initialize clears it.

        public IntPtr Value => buffer.Value;

        public SpawnAttributes() => LinuxSpawn.Check(LinuxSpawn.InitializeAttributes(Value), "initialize spawn attributes");

        public void Dispose()
        {
            // The native object is destroyed first, and the buffer is freed in finally even when
            // destroy fails; SpawnActions follows the same order.
            try { LinuxSpawn.Check(LinuxSpawn.DestroyAttributes(Value), "destroy spawn attributes"); }
            finally { buffer.Dispose(); }
        }
    }

    private sealed class SpawnActions : IDisposable
    {
        private readonly NativeBuffer buffer = new(80); // posix_spawn_file_actions_t is 80 bytes on glibc/x64; initialize clears it.

        public IntPtr Value => buffer.Value;

        public SpawnActions() => LinuxSpawn.Check(LinuxSpawn.InitializeActions(Value), "initialize spawn actions");

        public void Dispose()
        {
            try { LinuxSpawn.Check(LinuxSpawn.DestroyActions(Value), "destroy spawn actions"); }
            finally { buffer.Dispose(); }
        }
    }

    private sealed class NativeBuffer : IDisposable
    {
        /// <summary>
        /// Memory is zeroed on allocation, which lets the signal buffer serve as an empty set
        /// before its bits are written.
        /// </summary>
        public unsafe NativeBuffer(nuint size) => Value = (IntPtr)NativeMemory.AllocZeroed(size);

        public IntPtr Value { get; }

        public unsafe void Dispose() => NativeMemory.Free(Value.ToPointer());
    }
}
