using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// One plugin panel icon surfaced in a left-rail strip. Carries its target so the shell activation can
/// raise the matching plugin panel event when the icon is clicked.
/// </summary>
/// <param name="Target">The plugin panel this icon activates.</param>
/// <param name="DisplayName">Tooltip label.</param>
/// <param name="Icon">Icon glyph or file path.</param>
/// <param name="IsShown">Whether the user has not deactivated this injection.</param>
public sealed record PluginPanelIconEntry(ContributionKey Target, string DisplayName, string Icon, bool IsShown);
