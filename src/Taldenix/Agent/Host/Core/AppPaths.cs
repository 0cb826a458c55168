namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Resolves the host's data directory and the structured-log directory beneath it.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Every directory below hangs off this folder name, so changing it moves all existing per-user
    /// data.
    /// </summary>
    private const string Folder = "agent-ds";

    /// <summary>The per-user data directory beneath the local application data folder, which
    /// <see cref="Environment.GetFolderPath(Environment.SpecialFolder, Environment.SpecialFolderOption)"/>
    /// creates on demand.</summary>
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), Folder);

    /// <summary>The daily-rolled structured JSON Lines log directory.</summary>
    public static string LogDirectory => Path.Combine(DataDirectory, "logs");

    /// <summary>The host-upgrade coordinator's retained versions and staged plan.</summary>
    public static string HostUpgradesDirectory => Path.Combine(DataDirectory, "host-upgrades");

    /// <summary>Durable records for transient files supplied by later user turns
    /// until their source session retires them.</summary>
    public static string UserAttachmentsDirectory => Path.Combine(DataDirectory, "user-attachments");

    /// <summary>The user-local directory from which user themes are discovered,
    /// well-known and outside the repository. Consulted only when the launch-resolved theme
    /// directory is absent; <see cref="HostBuilder"/> owns that resolution.</summary>
    public static string ThemesDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".agent-ds", "themes");
}
