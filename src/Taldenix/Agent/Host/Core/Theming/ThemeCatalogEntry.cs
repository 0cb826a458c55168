
/*
 * A theme's catalog item; its display name adds the file name in parentheses when one is set.
 */
namespace Taldenix.Agent.Host.Core.Theming;

public sealed record ThemeCatalogEntry(string Key, Theme Theme, string? FileName)
{
    public string DisplayName =>
        FileName is null ? Theme.Name : $"{Theme.Name} ({FileName})";
}
