namespace Taldenix.Agent.Common.UI.Icons;

/// <summary>The marks and colours a project can pick; a project without one shows the folder.</summary>
public static class ProjectIcons
{
    public const string Default = "folder";

    public static IReadOnlyDictionary<string, IconSource> Catalog { get; } = new Dictionary<string, IconSource>
    {
        [Default] = IconSource.Line("M3 6h7l2 2h9v11H3z"),
        ["code"] = IconSource.Line("M8 7l-5 5 5 5M16 7l5 5-5 5"),
        ["book"] = IconSource.Line("M4 4h7a2 2 0 0 1 2 2v14a2 2 0 0 0-2-2H4z", "M20 4h-5a2 2 0 0 0-2 2v14a2 2 0 0 1 2-2h5z"),
        ["star"] = IconSource.Line("M12 3l2.8 5.7 6.2.9-4.5 4.4 1 6.2-5.5-2.9-5.5 2.9 1-6.2L3 9.6l6.2-.9z"),
        ["flask"] = IconSource.Line("M9 3h6M10 3v6l-5 10h14l-5-10V3"),
        ["globe"] = IconSource.Line("M12 3a9 9 0 1 0 0 18 9 9 0 1 0 0-18z", "M3 12h18M12 3c3 3 3 15 0 18M12 3c-3 3-3 15 0 18"),
        ["terminal"] = IconSource.Line("M3 5h18v14H3z", "M7 10l3 2-3 2M12 15h5"),
        ["heart"] = IconSource.Line("M12 20s-8-5-8-11a4 4 0 0 1 8-1 4 4 0 0 1 8 1c0 6-8 11-8 11z"),
    };

    public static IReadOnlyList<string> Presets { get; } =
        ["#E5484D", "#F76B15", "#FFC53D", "#30A46C", "#12A594", "#0090FF", "#6E56CF", "#D6409F", "#8B8D98"];

    /// <summary>The named mark, or the folder when the name is empty or unknown.</summary>
    public static IconSource Resolve(string? name) =>
        name is not null && Catalog.TryGetValue(name, out var icon) ? icon : Catalog[Default];
}
