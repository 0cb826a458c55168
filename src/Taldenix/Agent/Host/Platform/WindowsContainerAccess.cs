using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Taldenix.Agent.Host.Platform;

/// <summary>
/// The access a Windows process container needs beyond what each request grants: the folder the
/// program runs from, readable and executable by every app container (ALL APPLICATION PACKAGES).
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsContainerAccess
{
    private static readonly SecurityIdentifier AllApplicationPackages = new("S-1-15-2-1");

    /// <summary>Adds the grant to the program's folder unless it already carries it, so repeated calls change nothing.</summary>
    internal static void Grant()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        var security = folder.GetAccessControl();
        var granted = security.GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>()
            .Any(rule => rule.AccessControlType == AccessControlType.Allow && rule.IdentityReference.Equals(AllApplicationPackages)
                && (rule.FileSystemRights & FileSystemRights.ReadAndExecute) == FileSystemRights.ReadAndExecute);
        if (granted) return;
        security.AddAccessRule(new FileSystemAccessRule(AllApplicationPackages, FileSystemRights.ReadAndExecute,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        folder.SetAccessControl(security);
    }
}
