namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// Computes the main window's pane sizes: the widths of the sidebar and the optional dock beside
/// the conversation, and the height of the bottom pane. Requested sizes are clamped so the
/// conversation keeps at least <see cref="ConversationMinimum"/>, the dock takes no more than
/// <see cref="DockShare"/> of the space beside the sidebar, and the bottom pane no more than
/// <see cref="BottomShare"/> of the frame height.
/// </summary>
public sealed class ShellPanes
{
    public const double SidebarMinimum = 160;
    public const double SidebarMaximum = 480;
    public const double SidebarCollapsed = 56;
    public const double ConversationMinimum = 440;
    public const double DockMinimum = 360;
    public const double DockMaximum = 800;
    public const double DockShare = 0.55;
    public const double BottomMinimum = 120;
    public const double RowMinimum = 360;
    public const double BottomShare = 0.6;

    // The sizes the user asked for, before clamping.
    private readonly double[] desired;
    // The clamped sizes, and the caps they were clamped to; the splitters read the caps to bound dragging.
    private readonly double[] sizes;
    private readonly double[] maximums;

    public ShellPanes(int sidebar, int dock, int bottom)
    {
        desired = new double[] { sidebar, dock, bottom };
        sizes = new double[] { sidebar, dock, bottom };
        // These caps hold only until the first Apply replaces them from the available space.
        maximums = new double[] { SidebarMaximum, DockMaximum, BottomMinimum };
    }

    public double Size(ShellPaneSide side) => sizes[(int)side];
    public double Maximum(ShellPaneSide side) => maximums[(int)side];

    /// <summary>Records the size the user asked for, for the next <see cref="Apply"/> to clamp.</summary>
    public void Request(ShellPaneSide side, double size) => desired[(int)side] = size;

    /// <summary>Restores the default size of a pane, so the next clamp starts from it.</summary>
    public void Reset(ShellPaneSide side) => desired[(int)side] = side switch
    {
        ShellPaneSide.Sidebar => ShellPaneSizes.DefaultSidebar,
        ShellPaneSide.Dock => ShellPaneSizes.DefaultDock,
        _ => ShellPaneSizes.DefaultBottom,
    };

    /// <summary>
    /// Recomputes the current sizes and the per-splitter maximums from the space now available:
    /// the sidebar yields before the conversation does, the dock to the narrower of its share and the
    /// room the conversation keeps, the bottom pane to its share of the frame height.
    /// </summary>
    public void Apply(double rowWidth, double frameHeight, bool collapsed, bool hasDock)
    {
        double row = Math.Max(0, rowWidth);
        // The sidebar's cap leaves room for the conversation minimum and, with a dock, the dock
        // minimum; the floor wins when the row is narrow. For a 1200 row with a dock: 1200 - 440 -
        // 360 = 400.
        double siderailMaximum = Math.Max(
            SidebarMinimum,
            Math.Min(
                SidebarMaximum,
                row - ConversationMinimum - (hasDock ? DockMinimum : 0)));
        // Collapsing ignores the requested width but keeps it in the desired sizes, so expanding
        // again restores it.
        sizes[0] = collapsed ? SidebarCollapsed : Clamp(desired[0], SidebarMinimum, siderailMaximum);
        // The dock cap is the least of its maximum, its share of the rest of the row and what
        // remains after the conversation minimum, never below its own minimum. For a 1200 row and
        // a 248 sidebar: min(800, 523.6, 512) = 512.
        double dockMaximum = Math.Max(DockMinimum, Math.Min(
            DockMaximum,
            Math.Min(
                DockShare * (row - sizes[0]),
                row - sizes[0] - ConversationMinimum)));
        sizes[1] = Clamp(desired[1], DockMinimum, dockMaximum);
        double height = Math.Max(0, frameHeight);
        // The bottom pane takes at most its share of the frame and leaves at least the dock
        // minimum above it. For a 700 frame: min(420, 340) = 340.
        double bottomMaximum = Math.Max(
            BottomMinimum,
            Math.Min(
                BottomShare * height,
                height - DockMinimum));
        sizes[2] = Clamp(desired[2], BottomMinimum, bottomMaximum);
        maximums[0] = siderailMaximum;
        maximums[1] = dockMaximum;
        maximums[2] = bottomMaximum;
    }

    /// <summary>
    /// Rounds to whole pixels; the minimum wins when it exceeds the maximum.
    /// </summary>
    private static double Clamp(double value, double minimum, double maximum) =>
        Math.Round(Math.Max(minimum, Math.Min(value, maximum)));
}
