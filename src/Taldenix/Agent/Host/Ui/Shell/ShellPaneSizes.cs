/*
 * Keeps the three saved pane sizes, the sidebar width, the dock width and the bottom height, and
 * falls back to defaults until the store has been read. InitializeAsync loads all three once.
 * SaveAsync writes one size and then updates the in-memory copy. A single semaphore runs loading
 * and saving one at a time. Reads go through Volatile, so other threads see the latest value
 * without taking the gate.
 */
using System.Globalization;
using Taldenix.Persist;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// Retains the user's three pane sizes between runs as whole numbers in the <c>agent-ds</c> store.
/// Reads settle in <see cref="InitializeAsync"/>; <see cref="SaveAsync"/> persists one size at a time.
/// </summary>
public sealed class ShellPaneSizes : IDisposable
{
    public const int DefaultSidebar = 248;
    public const int DefaultDock = 520;
    public const int DefaultBottom = 280;
    private const string Store = "agent-ds";
    private const string SidebarKey = "layout/sidebar-width";
    private const string DockKey = "layout/dock-width";
    private const string BottomKey = "layout/bottom-height";

    private readonly IPersist persistence;
    private readonly SemaphoreSlim gate = new(1, 1);
    private int sidebarWidth = DefaultSidebar;
    private int dockWidth = DefaultDock;
    private int bottomHeight = DefaultBottom;
    private bool initialized;

    public ShellPaneSizes(IPersist persistence) => this.persistence = persistence;

    public int SidebarWidth => Volatile.Read(ref sidebarWidth);
    public int DockWidth => Volatile.Read(ref dockWidth);
    public int BottomHeight => Volatile.Read(ref bottomHeight);
    /// <summary>
    /// Any value other than the three sides throws, matching the key lookup in SaveAsync.
    /// </summary>
    public int Get(ShellPaneSide side) => side switch
    {
        ShellPaneSide.Sidebar => SidebarWidth,
        ShellPaneSide.Dock => DockWidth,
        ShellPaneSide.Bottom => BottomHeight,
        _ => throw new ArgumentOutOfRangeException(nameof(side)),
    };

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only a successful load sets the flag. If a read throws, the fields keep their
            // defaults, the finally releases the gate, and the next call tries again.
            if (initialized)
            {
                return;
            }
            string? sidebar = await persistence.ReadStringAsync(Store, SidebarKey, cancellationToken).ConfigureAwait(false);
            string? dock = await persistence.ReadStringAsync(Store, DockKey, cancellationToken).ConfigureAwait(false);
            string? bottom = await persistence.ReadStringAsync(Store, BottomKey, cancellationToken).ConfigureAwait(false);
            // Parse turns a missing or invalid stored value into that pane's default, so one bad
            // key does not affect the other two.
            Volatile.Write(ref sidebarWidth, Parse(sidebar, DefaultSidebar));
            Volatile.Write(ref dockWidth, Parse(dock, DefaultDock));
            Volatile.Write(ref bottomHeight, Parse(bottom, DefaultBottom));
            initialized = true;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Persists one clamped pane size and updates the corresponding current value.</summary>
    public async Task SaveAsync(
        ShellPaneSide side,
        int size,
        CancellationToken cancellationToken = default)
    {
        // The side and the size are checked before any await, so bad arguments throw without
        // touching the store or the gate.
        string key = side switch
        {
            ShellPaneSide.Sidebar => SidebarKey,
            ShellPaneSide.Dock => DockKey,
            ShellPaneSide.Bottom => BottomKey,
            _ => throw new ArgumentOutOfRangeException(nameof(side)),
        };
        // This is the same 1 to 10000 range that Parse accepts, so every size saved here reads
        // back unchanged.
        if (size is < 1 or > 10000)
        {
            throw new ArgumentOutOfRangeException(nameof(size));
        }
        // Loading first means a later InitializeAsync returns early instead of overwriting this
        // save with older stored values. It takes and releases the gate itself, so the gate is
        // taken again below.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The store is written before the field. If the write throws, the in-memory size stays
            // as it was.
            await persistence
                .SaveStringAsync(Store, key, size.ToString(CultureInfo.InvariantCulture), cancellationToken)
                .ConfigureAwait(false);
            switch (side)
            {
                case ShellPaneSide.Sidebar: Volatile.Write(ref sidebarWidth, size); break;
                case ShellPaneSide.Dock: Volatile.Write(ref dockWidth, size); break;
                default: Volatile.Write(ref bottomHeight, size); break;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    // Absent, non-numeric, or out-of-range values fall back to the default size.
    private static int Parse(string? value, int fallback) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int width) &&
            width is >= 1 and <= 10000
            ? width
            : fallback;

    public void Dispose() => gate.Dispose();
}
