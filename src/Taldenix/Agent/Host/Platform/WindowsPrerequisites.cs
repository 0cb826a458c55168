namespace Taldenix.Agent.Host.Platform;

/// <summary>The programs every supported Windows ships that the Windows platform relies on.</summary>
internal static class WindowsPrerequisites
{
    /// <summary>Windows PowerShell, in the system folder.</summary>
    internal static string PowerShell { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
}
