using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.Windows;

/// <summary>
/// A user-private directory held open without delete sharing, so it cannot be renamed or removed
/// while held. Directories it creates get a protected DACL that grants only the current user.
/// </summary>
internal sealed class WindowsPrivateDirectory : ServiceDirectory
{
    private const uint CreateNew = 1u;
    private const int ErrorFileNotFound = 2;
    private const int ErrorPathNotFound = 3;
    private const int ErrorAlreadyExists = 183;

    private WindowsPrivateDirectory(string path, SafeFileHandle handle)
    {
        Path = path;
        Handle = handle;
        WindowsFileSecurity.Inspect(handle, true);
        Identity = WindowsNative.Inspect(handle);
    }

    internal SafeFileHandle Handle { get; }
    internal WindowsNative.FileInformation Identity { get; }
    internal override string Path { get; }

    [DllImport("kernel32.dll", EntryPoint = "CreateDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateDirectory(string path, in WindowsNative.SecurityAttributes attributes);

    [DllImport("advapi32.dll", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ConvertDescriptor(string sddl, uint revision, out nint descriptor, nint size);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    internal static WindowsPrivateDirectory OpenOrCreate(string path)
    {
        string full = ValidatePath(path);
        CreatePrivate(full, true);
        var handle = OpenPath(full, true);
        try { return new(full, handle); } catch { handle.Dispose(); throw; }
    }

    internal static WindowsPrivateDirectory? OpenExisting(string path)
    {
        string full = ValidatePath(path);
        SafeFileHandle handle;
        try { handle = OpenPath(full, true); }
        catch (IOException error) when (error.InnerException is System.ComponentModel.Win32Exception { NativeErrorCode: ErrorFileNotFound or ErrorPathNotFound })
        { return null; }
        try { return new(full, handle); } catch { handle.Dispose(); throw; }
    }

    /// <summary>Opens a file or directory for reading (and writing when asked), refusing links and the wrong type.</summary>
    internal static SafeFileHandle OpenPath(string path, bool directory, bool createDirectories = false, bool write = false)
    {
        string full = ValidatePath(path);
        if (createDirectories)
            CreatePrivate(directory ? full : System.IO.Path.GetDirectoryName(full)!, true);
        SafeFileHandle handle = OpenNative(full, WindowsNative.GenericRead | (write ? WindowsNative.GenericWrite : 0u),
            WindowsNative.FileShareRead | WindowsNative.FileShareWrite, WindowsNative.OpenExisting, directory);
        WindowsNative.FileInformation information;
        try { information = WindowsNative.Inspect(handle); } catch { handle.Dispose(); throw; }
        if (((information.Attributes & WindowsNative.AttributeDirectory) != 0) != directory
            || (information.Attributes & WindowsNative.AttributeReparsePoint) != 0)
        {
            handle.Dispose();
            throw new InvalidDataException("A service path has an unsupported file type.");
        }
        return handle;
    }

    /// <summary>CreateFile without following a final reparse point; a failure throws with its Win32 error inside.</summary>
    internal static SafeFileHandle OpenNative(string path, uint access, uint share, uint disposition, bool directory = false)
    {
        var attributes = new WindowsNative.SecurityAttributes { Length = (uint)Marshal.SizeOf<WindowsNative.SecurityAttributes>() };
        SafeFileHandle handle = WindowsNative.CreateFile(path, access, share, in attributes, disposition,
            WindowsNative.FlagOpenReparsePoint | (directory ? WindowsNative.FlagBackupSemantics : 0u), 0);
        if (!handle.IsInvalid)
            return handle;
        int error = Marshal.GetLastPInvokeError();
        handle.Dispose();
        throw WindowsNative.Error("open service path", error);
    }

    /// <summary>Returns the full path after refusing relative paths, null characters and traversal.</summary>
    internal static string ValidatePath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (!System.IO.Path.IsPathFullyQualified(path) || path.Contains('\0'))
            throw new ArgumentException("A service path must be absolute.", nameof(path));
        if (path.Split('\\', '/').Any(part => part is "." or ".."))
            throw new ArgumentException("A service path cannot contain traversal.", nameof(path));
        return System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path));
    }

    /// <summary>Creates each missing directory of the path with a DACL that grants only the current user.</summary>
    internal static void CreatePrivate(string path, bool parents)
    {
        if (Directory.Exists(path))
            return;
        string? parent = System.IO.Path.GetDirectoryName(path);
        if (parents && parent is not null)
            CreatePrivate(parent, true);
        string user = WindowsIdentity.GetCurrent().User!.Value;
        if (!ConvertDescriptor($"O:{user}D:P(A;OICI;FA;;;{user})", 1, out nint descriptor, 0))
            throw WindowsNative.Error("build private directory security");
        try
        {
            var attributes = new WindowsNative.SecurityAttributes
            {
                Length = (uint)Marshal.SizeOf<WindowsNative.SecurityAttributes>(),
                SecurityDescriptor = descriptor
            };
            if (!CreateDirectory(path, in attributes) && Marshal.GetLastPInvokeError() is var error && error != ErrorAlreadyExists)
                throw WindowsNative.Error("create private directory", error);
        }
        finally
        {
            LocalFree(descriptor);
        }
    }

    internal string Child(string name)
    {
        RequireName(name);
        return System.IO.Path.Combine(Path, name);
    }

    internal override bool HasPrivateFile(string name) => ReadPrivateFile(name) is not null;

    internal override byte[]? ReadPrivateFile(string name, int? maximumBytes = null)
    {
        SafeFileHandle handle;
        try { handle = OpenNative(Child(name), WindowsNative.GenericRead, WindowsNative.FileShareRead, WindowsNative.OpenExisting); }
        catch (IOException error) when (error.InnerException is System.ComponentModel.Win32Exception { NativeErrorCode: ErrorFileNotFound })
        { return null; }
        using (handle)
        {
            WindowsFileSecurity.Inspect(handle);
            using var stream = new FileStream(handle, FileAccess.Read);
            if (stream.Length <= 0 || maximumBytes.HasValue && stream.Length > maximumBytes.GetValueOrDefault())
                throw new InvalidDataException("A private metadata file is outside its size limit.");
            var result = new byte[(int)stream.Length];
            stream.ReadExactly(result);
            return result;
        }
    }

    internal override void PublishPrivateFile(string name, ReadOnlySpan<byte> bytes, int? maximumBytes = null)
    {
        string final = Child(name);
        if (bytes.Length == 0 || maximumBytes.HasValue && bytes.Length > maximumBytes.GetValueOrDefault())
            throw new InvalidDataException("A private metadata file is outside its size limit.");
        string temporary = Child($".publish-{Guid.NewGuid():N}");
        try
        {
            using (SafeFileHandle handle = OpenNative(temporary, WindowsNative.GenericRead | WindowsNative.GenericWrite, 0u, CreateNew))
            {
                WindowsFileSecurity.Inspect(handle);
                RandomAccess.Write(handle, bytes, 0);
                RandomAccess.FlushToDisk(handle);
            }
            File.Move(temporary, final, true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    internal override void RemovePrivateFile(string name) => RemoveChild(name);

    internal void RemoveChild(string name) => File.Delete(Child(name));

    internal override IServicePackageLease? TryAcquire(string name, bool shared = false) => WindowsFileLease.TryAcquire(this, name, shared);

    internal override bool IsLeaseHeld(string name) => WindowsFileLease.IsHeldElsewhere(this, name);

    /// <summary>Moves a finished build into place; an existing final name is never replaced.</summary>
    internal override void PublishDirectory(string temporaryName, string finalName) =>
        Directory.Move(Child(temporaryName), Child(finalName));

    private static void RequireName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.IndexOfAny(['/', '\\', ':', '\0']) >= 0)
            throw new ArgumentException("A private entry must be a single path component.", nameof(name));
    }

    public override void Dispose() => Handle.Dispose();
}
