/*
 * Builds persisted theme selection keys: bundled themes by id under builtin:, imported files by
 * their URL-escaped leaf name under file:.
 */
namespace Taldenix.Agent.Host.Core.Theming;
/// <summary>Durable theme selection keys.</summary>
public static class ThemeKeys
{
    public const string BuiltinPrefix = "builtin:";
    public const string FilePrefix = "file:";
    public static string Default => ForBuiltin(BundledThemeCatalog.Default.Id);
    public static string ForBuiltin(string id) => BuiltinPrefix + id;
    public static string ForFile(string leaf) => FilePrefix + Uri.EscapeDataString(leaf);
}
