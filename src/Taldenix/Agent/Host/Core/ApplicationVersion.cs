using System.Reflection;

namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Reports the application's running version from MSBuild's canonical version, with no
/// ASP.NET Core dependency.
/// </summary>
public static class ApplicationVersion
{
    /// <summary>The application -- the entry assembly that links this host.</summary>
    public static Assembly RunningApplication =>
        Assembly.GetEntryAssembly() ?? typeof(ApplicationVersion).Assembly;

    /// <summary>The full application version: <see cref="AssemblyInformationalVersionAttribute"/>
    /// (major.minor.build) stripped of its build metadata -- the source-revision suffix.</summary>
    public static string Describe(Assembly assembly)
    {
        // The text before the first '+' is kept, so "1.4.7+abc123" describes as "1.4.7"; with no
        // '+' the whole string is kept.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0];
        return informational ?? assembly.GetName().Version?.ToString(3) ?? "0";
    }

    /// <summary>The third segment of the described version, or "0" when the version has
    /// fewer than three segments.</summary>
    public static string Build(Assembly assembly)
    {
        var segments = Describe(assembly).Split('.');
        // "1.4" has two segments and yields "0"; "1.4.7-beta" yields "7-beta" because only dots
        // split.
        return segments.Length > 2 ? segments[2] : "0";
    }

    /// <summary>The source revision the build identifies, or null when the build is untagged.</summary>
    public static string? Revision(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var separator = informational?.IndexOf('+') ?? -1;
        // A trailing '+' with nothing after it counts as untagged, so an empty revision is never
        // returned.
        if (separator < 0 || separator + 1 >= informational!.Length) return null;
        var revision = informational[(separator + 1)..];
        // At most twelve characters are kept; a forty-character hash becomes its first twelve.
        return revision.Length > 12 ? revision[..12] : revision;
    }
}
