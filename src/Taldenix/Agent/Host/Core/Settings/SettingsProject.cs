namespace Taldenix.Agent.Host.Core.Settings;

/// <summary>
/// The project metadata stored in a project settings file.
///
/// Captures the display name and the absolute working directory of the
/// project.
/// </summary>
public sealed record SettingsProject(
    string Name,
    string WorkingDirectory);
