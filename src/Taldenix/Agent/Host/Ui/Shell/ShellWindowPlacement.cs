/*
 * Restores the main window's saved position, size and maximised flag when a window is attached,
 * then saves changes once the user stops moving or resizing it. Attach reads the stored JSON and
 * passes it to Resolve, which enforces the window's minimum size and recentres the window on a
 * screen if it would open off every working area. Window events call Capture, which records the
 * newest placement under gate and restarts a one-shot timer, so a burst of events ends in a single
 * write. WriteAsync is serialised by the writes semaphore and skips a placement equal to the one
 * last written. DisposeAsync stops the timer and flushes one last time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Persist;
using System.Text.Json;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>Restores and persists only the primary window placement. It owns no shared workspace state.</summary>
public sealed class ShellWindowPlacement(IPersist persistence, TimeProvider time) : IAsyncDisposable
{
    public const string Store = "agent-ds";
    public const string Key = "layout/window";
    public static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object gate = new();
    /// <summary>
    /// Allows one save at a time, so a timer write and the flush in DisposeAsync cannot interleave
    /// and leave written out of step with the store.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1, 1);
    private ITimer? timer;
    private Window? window;
    /// <summary>
    /// latest is the newest captured placement and written is the one last read or saved; both are
    /// read and set under gate.
    /// </summary>
    private SavedWindow? latest;
    private SavedWindow? written;
    private bool disposed;

    public void Attach(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (this.window is not null)
        {
            throw new InvalidOperationException("The main window is already attached.");
        }
        this.window = window;
        // Blocks until the stored placement has been read, so it is applied before the window
        // opens.
        SavedWindow? saved = Task.Run(ReadAsync).GetAwaiter().GetResult();
        var screens = window.Screens.All
            .Select(screen => new ScreenArea(screen.WorkingArea, screen.Scaling, screen.IsPrimary)).ToList();
        SavedWindow? applied = Resolve(saved, screens, new Size(window.MinWidth, window.MinHeight));
        if (applied is not null)
        {
            // Manual startup location is needed for the assigned Position to take effect.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Position = new Avalonia.PixelPoint(applied.X, applied.Y);
            window.Width = applied.Width;
            window.Height = applied.Height;
            if (applied.Maximized)
            {
                window.WindowState = WindowState.Maximized;
            }
            // If the minimum size or recentring changed the placement, latest differs from
            // written, so the next write stores the corrected placement.
            lock (gate)
            {
                latest = applied;
                written = saved;
            }
        }
        // Subscribe after startup placement has been decided. Otherwise this policy's own
        // correction would immediately overwrite the saved minimised/maximised state.
        window.Opened += (_, _) =>
        {
            window.PositionChanged += (_, _) => Capture();
            window.Resized += (_, _) => Capture();
            window.PropertyChanged += (_, args) => { if (args.Property == Window.WindowStateProperty) { Capture(); } };
        };
    }

    /// <summary>
    /// Example: saved (5000,100) at 800x600 DIPs, one primary area (0,0,1920,1040) at scaling 1,
    /// minimum 400x300. The probe (5400,100) lies on no screen, so X = (1920-800)/2 = 560 and Y =
    /// (1040-600)/2 = 220.
    /// </summary>
    internal static SavedWindow? Resolve(SavedWindow? saved, IReadOnlyList<ScreenArea> screens, Size minimum)
    {
        if (saved is null || !double.IsFinite(saved.Width) || !double.IsFinite(saved.Height) || saved.Width <= 0 || saved.Height <= 0)
        {
            return null;
        }
        var sized = saved with { Width = Math.Max(saved.Width, minimum.Width), Height = Math.Max(saved.Height, minimum.Height) };
        // Probes the midpoint of the top edge, converting width from DIPs to pixels with each
        // screen's scaling. A window that is partly off-screen but still has that point visible is
        // kept where it is.
        if (screens.Any(screen => screen.WorkingArea.Contains(new Avalonia.PixelPoint(
            sized.X + (int)(sized.Width * screen.Scaling / 2), sized.Y))))
        {
            return sized;
        }
        // Prefers the primary screen, then the first one. The nullable cast makes an empty list
        // yield null.
        if ((screens.Where(screen => screen.IsPrimary).Select(screen => (ScreenArea?)screen).FirstOrDefault()
            ?? screens.Select(screen => (ScreenArea?)screen).FirstOrDefault()) is not { } target)
        {
            return sized;
        }
        var width = (int)(sized.Width * target.Scaling);
        var height = (int)(sized.Height * target.Scaling);
        var area = target.WorkingArea;
        // Math.Max(0, …) pins a window larger than the working area to the area's top-left corner.
        return sized with
        {
            X = area.X + Math.Max(0, (area.Width - width) / 2),
            Y = area.Y + Math.Max(0, (area.Height - height) / 2)
        };
    }

    /// <summary>Coalesces a user resize without moving its synchronous I/O onto Avalonia's UI thread.</summary>
    private void Capture()
    {
        if (window is null || window.WindowState is WindowState.Minimized or WindowState.FullScreen)
        {
            return;
        }
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            // Minimised and restored have different dimensions. Retaining the last normal size
            // prevents a restored window from receiving a zero-sized placement.
            latest = window.WindowState == WindowState.Maximized
                ? (latest ?? new SavedWindow(window.Position.X, window.Position.Y, window.ClientSize.Width, window.ClientSize.Height, true)) with { Maximized = true }
                : new SavedWindow(window.Position.X, window.Position.Y, window.ClientSize.Width, window.ClientSize.Height, false);
            // The timer is one-shot, with an infinite period. Each further event pushes its due
            // time back by Quiet, so the write happens 500 ms after the last event.
            if (timer is null)
            {
                timer = time.CreateTimer(_ => _ = TryWriteAsync(), null, Quiet, Timeout.InfiniteTimeSpan);
            }
            else
            {
                timer.Change(Quiet, Timeout.InfiniteTimeSpan);
            }
        }
    }

    private async Task<SavedWindow?> ReadAsync()
    {
        try
        {
            string? text = await persistence.ReadStringAsync(Store, Key).ConfigureAwait(false);
            // A missing key gives null, and no placement is applied; malformed JSON and
            // undecodable text also give null.
            return text is null ? null : JsonSerializer.Deserialize<SavedWindow>(text, Json);
        }
        catch (Exception ex) when (ex is JsonException or System.Text.DecoderFallbackException)
        {
            return null;
        }
    }

    private async Task TryWriteAsync()
    {
        try
        {
            await WriteAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failing or read-only data store must not disturb the running window.
        }
    }

    private async Task WriteAsync()
    {
        await writes.WaitAsync().ConfigureAwait(false);
        try
        {
            SavedWindow? pending;
            // Takes a snapshot under gate and saves outside the lock, because a lock cannot span
            // an await.
            lock (gate) pending = latest;
            if (pending is null || pending == written)
            {
                return;
            }
            await persistence.SaveStringAsync(Store, Key, JsonSerializer.Serialize(pending, Json)).ConfigureAwait(false);
            // written is set only after the save succeeds, so a failed save is retried on the next
            // write.
            lock (gate) written = pending;
        }
        finally
        {
            writes.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
        }
        // Disposing the timer first stops new callbacks. The final TryWriteAsync then waits on
        // writes behind any save already running.
        if (timer is not null)
        {
            await timer.DisposeAsync().ConfigureAwait(false);
        }
        await TryWriteAsync().ConfigureAwait(false);
    }
}
