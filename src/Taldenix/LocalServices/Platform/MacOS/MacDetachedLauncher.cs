/*
 * Launches a registered service executable on macOS as a detached child through posix spawn.
 * Before launching, it checks the executable's path, file type, permissions, owner and SHA-256
 * digest against the launch spec. Start verifies the executable and the startup output file,
 * builds null-terminated argv and environment arrays through NativeStrings, then configures spawn
 * attributes and file actions before spawning. When a package pin is supplied, PinReference keeps
 * the pin's lease descriptor alive until Start returns. That descriptor is duplicated onto
 * descriptor 3 in the child, and its number, digest and cache path are passed in the environment.
 * ReapAsync then polls for the child's exit in the background.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.MacOS;

[SupportedOSPlatform("macos")]
public static class MacDetachedLauncher
{
    /// <summary>
    /// Open flags for the native open call; no create flag is defined, so every file opened here
    /// must already exist.
    /// </summary>
    private const int OpenReadOnly = 0x0000;
    private const int OpenWriteOnly = 0x0001;
    private const int OpenAppend = 0x0008;
    private const int OpenCloseOnExec = 0x01000000;
    private const int OpenNoFollowAny = 0x20000000;
    private const int FileTypeMask = 0xF000;
    private const int RegularFile = 0x8000;
    private const int SpawnSetSignalDefault = 0x0004;
    private const int SpawnSetSignalMask = 0x0008;
    private const int SpawnSetSessionId = 0x0400;
    private const int SpawnCloseOnExecDefault = 0x4000;
    private const int StandardInput = 0;
    private const int StandardOutput = 1;
    private const int StandardError = 2;
    /// <summary>
    /// The fixed descriptor number at which the child receives the package pin; the same number is
    /// published as TALDENIX_SERVICE_PACKAGE_FD.
    /// </summary>
    private const int PinFileDescriptor = 3;
    private const int WaitNoHang = 1;
    private const int Interrupted = 4;

    public static DetachedServiceProcess Start(ServiceLaunchSpec spec) => Start(spec, null);

    /// <summary>
    /// Every handle and native buffer below is held by a using declaration, so all are released
    /// when Start returns or throws; the child keeps its own duplicated descriptors.
    /// </summary>
    public static DetachedServiceProcess Start(ServiceLaunchSpec spec, ServicePackagePin? packagePin)
    {
        MacNative.RequirePlatform();
        ArgumentNullException.ThrowIfNull(spec);
        ValidateAbsolute(spec.ExecutablePath);
        ValidateAbsolute(spec.UserHome);
        ValidateAbsolute(spec.ScratchDirectory);
        ArgumentNullException.ThrowIfNull(spec.Arguments);
        // Requires exactly 64 hex characters of either case, the length of a hex-encoded SHA-256;
        // the later comparison also ignores case.
        if (spec.ExecutableSha256 is not { Length: 64 } || !spec.ExecutableSha256.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("The installed executable needs a SHA256 identity.", nameof(spec));
        }

        using PinReference? inheritedPin = packagePin is null ? null : new PinReference(packagePin, spec);
        using var directory = MacPrivateDirectory.OpenOrCreate(spec.ScratchDirectory);
        // The path is opened without following a symbolic link in any component, and close-on-exec
        // keeps this descriptor out of the child.
        int executableDescriptor = MacNative.Open(spec.ExecutablePath, OpenReadOnly | OpenNoFollowAny | OpenCloseOnExec);
        if (executableDescriptor < 0)
        {
            throw MacNative.Error("open installed executable", Marshal.GetLastPInvokeError());
        }
        using var executable = new SafeFileHandle(executableDescriptor, true);
        if (MacNative.Fstat(executable, out MacNative.FileStatus executableStatus) != 0)
        {
            throw MacNative.Error("inspect installed executable", Marshal.GetLastPInvokeError());
        }
        // Rejects anything that is not a regular file, any group or other write bit, a mode with
        // no execute bit at all, and an owner other than root or the effective user.
        if ((executableStatus.Mode & FileTypeMask) != RegularFile ||
            (executableStatus.Mode & 0b10010) != 0 ||
            (executableStatus.Mode & 0b001001001) == 0 ||
            (executableStatus.UserId != 0 && executableStatus.UserId != MacNative.EffectiveUserId()))
        {
            throw new UnauthorizedAccessException("The installed executable must be a trusted regular executable without group/other write permission.");
        }
        // The digest is read through the same descriptor that was just inspected, not by reopening
        // the path.
        using (var executableStream = new FileStream(executable, FileAccess.Read))
        {
            string executableSha256 = Convert.ToHexString(SHA256.HashData(executableStream));
            if (!string.Equals(executableSha256, spec.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The installed service executable does not match its registered digest.");
            }
        }
        ValidateAbsolute(spec.StartupOutputPath);
        // Opened for appending only, without a create flag, so the startup output file must
        // already exist.
        int outputDescriptor = MacNative.Open(spec.StartupOutputPath, OpenWriteOnly | OpenAppend | OpenNoFollowAny | OpenCloseOnExec);
        if (outputDescriptor < 0)
        {
            throw MacNative.Error("open startup output", Marshal.GetLastPInvokeError());
        }
        using var startupOutput = new SafeFileHandle(outputDescriptor, true);
        MacNative.InspectPrivate(startupOutput, directory: false);

        // argv[0] is the executable path itself, followed by the spec's arguments.
        string[] argv = [spec.ExecutablePath, .. spec.Arguments];
        using var argvNative = new NativeStrings(argv);
        // The child gets only this environment; nothing from the current process's environment is
        // passed on.
        List<string> environment =
        [
            $"HOME={spec.UserHome}",
            $"TMPDIR={spec.ScratchDirectory}/",
            "PATH=/usr/bin:/bin:/usr/sbin:/sbin",
            "LANG=en_US.UTF-8"
        ];
        if (packagePin is not null)
        {
            environment.Add($"TALDENIX_SERVICE_PACKAGE_FD={PinFileDescriptor}");
            environment.Add($"TALDENIX_SERVICE_PACKAGE_DIGEST={packagePin.BuildDigest}");
            environment.Add($"TALDENIX_SERVICE_PACKAGE_CACHE={packagePin.CachePath}");
        }
        using var environmentNative = new NativeStrings([.. environment]);

        using var attributes = new SpawnAttributes();
        using var actions = new SpawnActions();
        // The session flag detaches the child into its own session, and the close-on-exec-default
        // flag drops any descriptor the file actions do not set up.
        MacSpawn.Check(
            MacSpawn.SetFlags(ref attributes.Value, SpawnSetSignalMask | SpawnSetSignalDefault | SpawnSetSessionId | SpawnCloseOnExecDefault),
            "set detached spawn flags");
        // SIGHUP, SIGINT, SIGPIPE and SIGTERM
        uint noSignal = 0, terminationSignals = (1U << 0) | (1U << 1) | (1U << 12) | (1U << 14);
        // Bit n of the mask stands for signal n + 1, so bits 0, 1, 12 and 14 are signals 1, 2, 13
        // and 15; the child starts with an empty mask and these four at default handling.
        MacSpawn.Check(MacSpawn.SetSignalMask(ref attributes.Value, ref noSignal), "clear inherited signal mask");
        MacSpawn.Check(MacSpawn.SetSignalDefaults(ref attributes.Value, ref terminationSignals), "reset termination signals");
        MacSpawn.Check(MacSpawn.ChangeDirectory(ref actions.Value, "/"), "set service working directory");
        MacSpawn.Check(MacSpawn.OpenDescriptor(ref actions.Value, StandardInput, "/dev/null", OpenReadOnly, 0), "detach service stdin");
        // Stdout and stderr both land in the single startup output file.
        MacSpawn.Check(MacSpawn.DuplicateDescriptor(ref actions.Value, startupOutput, StandardOutput), "capture startup stdout");
        MacSpawn.Check(MacSpawn.DuplicateDescriptor(ref actions.Value, startupOutput, StandardError), "capture startup stderr");
        if (packagePin is not null)
        {
            MacSpawn.Check(
                MacSpawn.DuplicateDescriptor(
                    ref actions.Value,
                    ((MacFileLease)packagePin.Lease).Descriptor,
                    PinFileDescriptor),
                "inherit package pin");
        }
        if (packagePin is not null)
        {
            // Marks descriptor 3 as inherited so the close-on-exec-default flag does not close the
            // pin in the child.
            MacSpawn.Check(MacSpawn.InheritDescriptor(ref actions.Value, PinFileDescriptor), "retain inherited package pin");
        }
        MacSpawn.Check(MacSpawn.Spawn(out int pid, spec.ExecutablePath, ref actions.Value, ref attributes.Value, argvNative.Pointer, environmentNative.Pointer), "spawn service");
        // Reaping starts at once, so the exit task completes whether or not the caller awaits it.
        return new DetachedServiceProcess(pid, ReapAsync(pid));
    }

    /// <summary>
    /// Polls every 100 ms without blocking; a result of 0 means the child is still running.
    /// </summary>
    private static async Task<ServiceProcessExit> ReapAsync(int pid)
    {
        while (true)
        {
            int result = MacSpawn.WaitPid(pid, out int status, WaitNoHang);
            if (result == pid)
            {
                // Decodes a wait status: 0x0300 gives signal 0 and exit code 3, while 0x0009 gives
                // signal 9 and no exit code.
                int signal = status & 0x7f;
                return new ServiceProcessExit(pid, signal == 0 ? (int?)((status >> 8) & 0xff) : null, signal == 0 ? null : signal);
            }
            if (result < 0)
            {
                int error = Marshal.GetLastPInvokeError();
                // An interrupted wait is simply retried after the delay.
                if (error != Interrupted)
                {
                    throw MacNative.Error("reap service", error);
                }
            }
            await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
        }
    }

    private static void ValidateAbsolute(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Splitting on '/' rejects "/opt/./svc" and "/opt/../svc"; empty segments from "//" pass.
        if (!Path.IsPathFullyQualified(path) || path.Contains('\0') || path.Split('/').Any(part => part is "." or ".."))
        {
            throw new ArgumentException("Service launch paths must be absolute and contain no traversal components.", nameof(path));
        }
    }

    /// <summary>
    /// Holds an extra reference on the pin's lease handle so it cannot be closed while the launch
    /// is in progress.
    /// </summary>
    private sealed class PinReference : IDisposable
    {
        private readonly SafeFileHandle descriptor;
        private bool retained;

        public PinReference(ServicePackagePin pin, ServiceLaunchSpec spec)
        {
            // The pin must still be held and name the same executable path and digest as the spec,
            // or the launch is refused.
            if (!pin.IsHeld ||
                spec.ExecutablePath != pin.ExecutablePath ||
                !spec.ExecutableSha256.Equals(pin.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The registered launch must match its held package pin.");
            }
            descriptor = ((MacFileLease)pin.Lease).Descriptor;
            // DangerousAddRef sets retained only on success, so Dispose releases exactly the
            // reference that was taken.
            descriptor.DangerousAddRef(ref retained);
        }

        public void Dispose()
        {
            if (retained)
            {
                // Clearing retained first makes a second Dispose a no-op.
                retained = false;
                descriptor.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// Owns UTF-8 copies of the strings plus a null-terminated pointer array in unmanaged memory,
    /// in the shape execve-style calls expect.
    /// </summary>
    private sealed class NativeStrings : IDisposable
    {
        private readonly IntPtr[] strings;

        public NativeStrings(string[] values)
        {
            // At most 64 values and 32 KiB in total, counting one terminator byte each: "a" and
            // "bc" take 2 + 3 = 5 bytes.
            if (values.Length > 64 || values.Any(value => value is null || value.Contains('\0')) || values.Sum(value => (long)Encoding.UTF8.GetByteCount(value) + 1) > 32 * 1024)
            {
                throw new ArgumentException("The registered launch arguments exceed their bounds.", nameof(values));
            }
            strings = new IntPtr[values.Length];
            // One extra slot for the terminating null: three values need 32 bytes with 8-byte
            // pointers.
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
                // Slots not yet filled are still zero and are skipped by Dispose.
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

    /// <summary>
    /// Check throws on a nonzero result, so a failed destroy in Dispose surfaces as an exception.
    /// </summary>
    private sealed class SpawnAttributes : IDisposable
    {
        public IntPtr Value;

        public SpawnAttributes() => MacSpawn.Check(MacSpawn.InitializeAttributes(out Value), "initialize spawn attributes");
        public void Dispose() => MacSpawn.Check(MacSpawn.DestroyAttributes(ref Value), "destroy spawn attributes");
    }

    private sealed class SpawnActions : IDisposable
    {
        public IntPtr Value;

        public SpawnActions() => MacSpawn.Check(MacSpawn.InitializeActions(out Value), "initialize spawn actions");
        public void Dispose() => MacSpawn.Check(MacSpawn.DestroyActions(ref Value), "destroy spawn actions");
    }
}
