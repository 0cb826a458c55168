using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>What a build profile's launcher runs.</summary>
static class BuildLaunchers
{
    /// <summary>The executable a launcher names: a path with a directory part that is not rooted is the workspace's own, anything else stands as written.</summary>
    public static string LauncherExecutable(BuildLauncher launcher, string workspace) =>
        launcher.Executable.Contains('/', StringComparison.Ordinal) && !Path.IsPathRooted(launcher.Executable) ? Path.GetFullPath(Path.Combine(workspace, launcher.Executable)) : launcher.Executable;

    /// <summary>The executable name of the .NET host.</summary>
    public const string Dotnet = "dotnet";
}
