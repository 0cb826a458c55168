namespace Taldenix.Agent.Common.UI.Icons;

/// <summary>The app's own glyphs, drawn in a 24-unit box.</summary>
public static class AppIcons
{
    public static IconSource Chevron { get; } = IconSource.Line("M9 6l6 6-6 6");
    public static IconSource Settings { get; } = IconSource.Line("M12 9a3 3 0 1 0 0 6 3 3 0 1 0 0-6z", "M12 2v3M12 19v3M2 12h3M19 12h3M4.9 4.9l2.1 2.1M17 17l2.1 2.1M4.9 19.1L7 17M17 7l2.1-2.1");
    public static IconSource Plus { get; } = IconSource.Line("M12 5v14M5 12h14");
    public static IconSource Close { get; } = IconSource.Line("M6 6l12 12M18 6L6 18");
    public static IconSource Search { get; } = IconSource.Line("M11 4a7 7 0 1 0 0 14 7 7 0 1 0 0-14z", "M20 20l-4-4");
    public static IconSource Refresh { get; } = IconSource.Line("M20 11a8 8 0 1 0-2.3 5.7", "M20 4v7h-7");
    public static IconSource MoreVertical { get; } = IconSource.Solid("M12 4a2 2 0 1 0 0 4 2 2 0 1 0 0-4z", "M12 10a2 2 0 1 0 0 4 2 2 0 1 0 0-4z", "M12 16a2 2 0 1 0 0 4 2 2 0 1 0 0-4z");
    public static IconSource Check { get; } = IconSource.Line("M5 12l5 5 9-10");
    public static IconSource Warning { get; } = IconSource.Line("M12 3L2 20h20L12 3z", "M12 10v4M12 17v.5");
    public static IconSource Share { get; } = IconSource.Line("M12 3v12M7 8l5-5 5 5", "M5 13v7h14v-7");
    public static IconSource Prompt { get; } = IconSource.Line("M4 5h16v11H9l-5 4V5z", "M12 8v3M12 13v.5");
    public static IconSource Menu { get; } = IconSource.Line("M4 6h16M4 12h16M4 18h16");
    public static IconSource Hammer { get; } = IconSource.Line("M14 4l6 6-3 3-6-6 3-3z", "M11 7l-8 8 3 3 8-8");
    public static IconSource Envelope { get; } = IconSource.Line("M3 6h18v12H3z", "M3 6l9 7 9-7");
    public static IconSource Edit { get; } = IconSource.Line("M4 20h4L19 9l-4-4L4 16v4z", "M13 7l4 4");
    public static IconSource Compact { get; } = IconSource.Line("M8 3v5H3M16 3v5h5M8 21v-5H3M16 21v-5h5");
    public static IconSource Coin { get; } = IconSource.Line("M12 3a9 9 0 1 0 0 18 9 9 0 1 0 0-18z", "M12 7v10M9.5 9.5h4a1.5 1.5 0 0 1 0 3h-3a1.5 1.5 0 0 0 0 3h4");
    public static IconSource Brand { get; } = IconSource.Line("M12 2l9 5v10l-9 5-9-5V7l9-5z", "M12 7v10M7.5 9.5L12 12l4.5-2.5");
    public static IconSource Branch { get; } = IconSource.Line("M6 3v12", "M6 18a3 3 0 1 0 0 .1", "M18 6a3 3 0 1 0 0 .1", "M18 9c0 6-12 3-12 6");
    public static IconSource BottomPanel { get; } = IconSource.Line("M3 4h18v16H3z", "M3 14h18");
    public static IconSource BackgroundWork { get; } = IconSource.Line("M12 3a9 9 0 1 0 9 9", "M12 7v5l3 3");
}
