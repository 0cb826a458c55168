using System.Text.RegularExpressions;

namespace Taldenix.Agent.Plugins;

public partial class BuildService {
    /// <summary>
    /// Matches a trailing <c>[...]</c> annotation ending with <c>proj</c> or <c>proj::something</c>
    /// appended to MSBuild error diagnostic lines.
    /// </summary>
    [GeneratedRegex(@"\s*\[[^\[\]]*(?:proj|proj::[^\[\]]*)\]$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ProjectTagRegex();
}
