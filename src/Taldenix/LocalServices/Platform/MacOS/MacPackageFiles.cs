/*
 * Handles package entries on disk: it opens one read-only as a verified file or directory
 * descriptor, and it deletes a cache directory tree. Open relies on MacNative for the no-follow
 * open and the fstat type check, then hands the descriptor to a SafeFileHandle that the caller
 * owns. RemoveTree walks the tree depth-first, making each directory owner-accessible before
 * listing it and deleting it last.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.MacOS;

internal static class MacPackageFiles
{
    /// <summary>Opens a package entry read-only without following any symbolic link.</summary>
    internal static SafeFileHandle Open(string path, bool directory)
    {
        const int Options = MacNative.NoFollowAny | MacNative.CloseOnExec;
        const int Nonblocking = 0x0004;
        // Directories open with the directory flag, so a non-directory path fails here. Files open
        // non-blocking, so a FIFO or device path cannot stall the open before the type check.
        var descriptor = MacNative.Open(path, Options | (directory ? MacNative.Directory : Nonblocking));
        if (descriptor < 0)
        {
            throw MacNative.Error("open package entry", Marshal.GetLastPInvokeError());
        }

        var handle = new SafeFileHandle(descriptor, true);
        try
        {
            if (MacNative.Fstat(handle, out var status) != 0)
            {
                throw MacNative.Error("inspect package entry", Marshal.GetLastPInvokeError());
            }
            const int Type = 0xf000, Regular = 0x8000, Directory = 0x4000;
            // The type is checked again on the open descriptor, so a special file that got past
            // the open is still refused.
            if ((status.Mode & Type) != (directory ? Directory : Regular))
            {
                throw new InvalidDataException(
                    "A package entry has an unsupported file type.");
            }
            return handle;
        }
        catch
        {
            // The handle owns the descriptor, so disposing it on any failure closes the
            // descriptor.
            handle.Dispose();
            throw;
        }
    }

    internal static void RemoveTree(string root)
    {
        var attributes = File.GetAttributes(root);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("A cache directory cannot be a symbolic link.");
        }

        const UnixFileMode Owner = UnixFileMode.UserRead |
                                   UnixFileMode.UserWrite |
                                   UnixFileMode.UserExecute;
        // Giving the owner read, write and execute lets a read-only directory be listed and
        // emptied.
        File.SetUnixFileMode(root, Owner);
        foreach (var entry in Directory.EnumerateFileSystemEntries(root))
        {
            attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.Directory) != 0 &&
                (attributes & FileAttributes.ReparsePoint) == 0)
            {
                RemoveTree(entry);
            }
            else if ((attributes & FileAttributes.Directory) != 0)
            {
                // A directory link is removed as a link without recursing, so its target is not
                // walked.
                Directory.Delete(entry);
            }
            else
            {
                File.Delete(entry);
            }
        }
        // This delete is not recursive, so it succeeds only once the loop has removed every entry.
        Directory.Delete(root);
    }
}
