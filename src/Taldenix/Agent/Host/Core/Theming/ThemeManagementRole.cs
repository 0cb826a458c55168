/*
 * Names the themes core service role, its bundled plugin id, package directories such as
 * themes-1.2, and contract version 1.0 over IThemeManagement.
 */
using Taldenix.Agent.Host.Core.Plugins;
namespace Taldenix.Agent.Host.Core.Theming;
/// <summary>The required bundled role used by theme-aware native plugins.</summary>
public static class ThemeManagementRole
{
    public const string BundledPluginId = "com.dortevel.agent.themes";
    public const string Id = "core.themes";
    public static string PackageDirectory(string version) => "themes-" + version;
    public static CoreServiceContract Contract { get; } = new(Id, new Version(1, 0), typeof(IThemeManagement));
}
