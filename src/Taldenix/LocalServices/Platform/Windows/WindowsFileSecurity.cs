using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.Windows;

/// <summary>
/// The Windows form of the private-path check: the object is owned by the current user, is of the
/// expected type, is no reparse point, a regular file has one link, a read-only file carries the
/// read-only attribute, and its DACL grants nothing to anyone but the user and SYSTEM. With
/// allowWrite false, SYSTEM may not write either.
/// </summary>
internal static class WindowsFileSecurity
{
    private const int FileObject = 1;
    private const uint OwnerInformation = 0x1u;
    private const uint DaclInformation = 0x4u;
    // FILE_WRITE_DATA | FILE_APPEND_DATA | FILE_WRITE_EA | FILE_DELETE_CHILD | FILE_WRITE_ATTRIBUTES | DELETE | WRITE_DAC | WRITE_OWNER | GENERIC_WRITE | GENERIC_ALL
    private const int WriteRights = 0x2 | 0x4 | 0x10 | 0x40 | 0x100 | 0x0001_0000 | 0x0004_0000 | 0x0008_0000 | 0x4000_0000 | 0x1000_0000;
    private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);

    [DllImport("advapi32.dll", SetLastError = false)]
    private static extern uint GetSecurityInfo(SafeHandle handle, int objectType, uint information, out nint owner, out nint group,
        out nint dacl, out nint sacl, out nint descriptor);

    [DllImport("advapi32.dll")]
    private static extern uint GetSecurityDescriptorLength(nint descriptor);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    internal static void Inspect(SafeFileHandle handle, bool directory = false, bool readOnly = false, bool executable = false,
        bool allowWrite = true)
    {
        WindowsNative.FileInformation information = WindowsNative.Inspect(handle);
        bool isDirectory = (information.Attributes & WindowsNative.AttributeDirectory) != 0;
        if (isDirectory != directory || (information.Attributes & WindowsNative.AttributeReparsePoint) != 0
            || (!directory && information.LinkCount != 1)
            || (readOnly && !directory && (information.Attributes & WindowsNative.AttributeReadOnly) == 0))
            throw Refused();
        RawSecurityDescriptor security = Read(handle);
        SecurityIdentifier user = WindowsIdentity.GetCurrent().User ?? throw Refused();
        if (security.Owner != user)
            throw Refused();
        foreach (GenericAce ace in security.DiscretionaryAcl ?? throw Refused())
        {
            if (ace is not CommonAce common || common.AceType != AceType.AccessAllowed || (common.AceFlags & AceFlags.InheritOnly) != 0)
                continue;
            if (common.SecurityIdentifier == user)
                continue;
            if (common.SecurityIdentifier == LocalSystem && (allowWrite || (common.AccessMask & WriteRights) == 0))
                continue;
            throw Refused();
        }
    }

    private static RawSecurityDescriptor Read(SafeFileHandle handle)
    {
        uint status = GetSecurityInfo(handle, FileObject, OwnerInformation | DaclInformation, out _, out _, out _, out _, out nint descriptor);
        if (status != 0)
            throw WindowsNative.Error("read file security", (int)status);
        try
        {
            var bytes = new byte[GetSecurityDescriptorLength(descriptor)];
            Marshal.Copy(descriptor, bytes, 0, bytes.Length);
            return new RawSecurityDescriptor(bytes, 0);
        }
        finally
        {
            LocalFree(descriptor);
        }
    }

    private static UnauthorizedAccessException Refused() =>
        new("The service path must be user-owned, private and of the expected type; regular files must have one link.");
}
