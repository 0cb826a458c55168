/*
 * Accepts a plugin id of two or more dot-separated, non-empty segments made of lowercase ASCII
 * letters, digits and hyphens, excluding one reserved id.
 */
namespace Taldenix.Agent.Host.Core.Plugins;

public static class PluginIdSyntax
{
    /// <summary>
    /// For example, "foo.bar-2" passes, while "foo", "Foo.bar" and "foo..bar" fail.
    /// </summary>
    public static bool IsValid(string? id)
        => id is not null
           && id != "agent-ds.core"
           && id.Contains('.', StringComparison.Ordinal)
           && id.Split('.').All(part => part.Length > 0
                                        && part.All(character =>
                                            character is >= 'a' and <= 'z'
                                            || character is >= '0' and <= '9'
                                            || character == '-'));
}
