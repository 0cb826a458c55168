using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Errors;

namespace Taldenix.Agent.Common.UI.Transcript;

// Drives one transcript view: it follows the latest row, keeps the reading
// position, and asks for older rows while the view is at the start.
//
// A release while a selection can still be copied, or while a control still
// holds the mouse, is held and applied when that ends.
public sealed partial class TranscriptScroll {
    // Rows requested once fetching is permitted: about a screenful of them.
    internal const int PrefetchMessages = 30;

    /// <summary>
    /// Extent growth of up to one pixel is treated as no growth, so rounding in layout is not read
    /// as rows having arrived.
    /// </summary>
    private const double GrowthTolerance = 1;

    // A position is only anchored while it is effectively at the top.
    private const double AnchoringStarts = 0.1;

    /// <summary>
    /// Reporting waits until scrolling has paused for this long; each further scroll restarts the
    /// wait.
    /// </summary>
    private static readonly TimeSpan ReportDelay = TimeSpan.FromMilliseconds(200);

    private readonly DispatcherTimer reportTimer = new() { Interval = ReportDelay };
    private readonly ScrollViewer pane;
    private readonly FollowLatest follow;
    private readonly Control latest;
    private readonly TextSelectionScope selection;
    private TopLevel? watched;
    private bool movedOn;
    private bool due;

    private TranscriptList? list;
    private Owner? owner;
    private TranscriptAnchor? start;
    private (int Offset, int Count) window;
    /// <summary>
    /// Which window a load of older rows started from, and whether it brought anything; cleared
    /// when a different window is shown.
    /// </summary>
    private ((int Offset, int Count) From, bool Progressed)? settled;
    /// <summary>
    /// Extent height when the user first pushed upward at the top; stays set until a load brings
    /// nothing or loads are forgotten.
    /// </summary>
    private double? pushed;
    private CancellationTokenSource? loading;
    /// <summary>
    /// The first row at the top and its offset within the content, so the top can stay put when
    /// older rows are inserted above it.
    /// </summary>
    private (Control Row, double Top)? top;

    public TranscriptScroll(
        ScrollViewer pane, Control latest, TextSelectionScope selection
    ) {
        this.pane = pane;
        this.selection = selection;
        follow = new FollowLatest(pane);
        follow.Scrolled += (_, _) => OnScrolled();
        follow.Locked += (_, _) => Release();
        this.latest = latest;

        // Tunnelling, so a later control cannot claim the press first, and
        // the release is seen even when it lands somewhere else.
        pane.AddHandler(
            InputElement.PointerPressedEvent,
            (_, args) => {
                // Only the left button starts a hold; other buttons can neither select nor drag
                // the scroll bar.
                if (args.GetCurrentPoint(pane).Properties.IsLeftButtonPressed) {
                    Held = true;
                }
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: true
        );
        // Handled events count too, because a control under the pointer may mark the release
        // handled and the hold would otherwise never end.
        pane.AddHandler(
            InputElement.PointerReleasedEvent,
            (_, _) => EndHold(),
            RoutingStrategies.Bubble,
            handledEventsToo: true
        );
        // Losing capture without a release still ends the hold, or a release held back until then
        // would never run.
        pane.AddHandler(
            InputElement.PointerCaptureLostEvent,
            (_, _) => EndHold(),
            RoutingStrategies.Direct,
            handledEventsToo: true
        );

        // A selection that a copy can satisfy belongs to the user just as a
        // held grip does: the pane does not move away from under it.
        selection.SelectionChanged += (_, _) => {
            // A new selection is the user's again, so an earlier move elsewhere no longer lets the
            // pane go.
            movedOn = false;
            RunDue();
        };

        // Pressing or focusing elsewhere in the window is the other way out;
        // it is watched while the selection is in a window.
        selection.AttachedToVisualTree += (_, _) => Watch(TopLevel.GetTopLevel(selection));
        selection.DetachedFromVisualTree += (_, _) => Watch(null);
        // Hidden until placement finds the pane away from the latest row.
        this.latest.IsVisible = false;

        reportTimer.Tick += (_, _) => {
            reportTimer.Stop();
            Report();
        };

        pane.ScrollChanged += OnScrollChanged;
        pane.LayoutUpdated += (_, _) => Evaluate();

        // Wheeling upward is reading upward.
        pane.AddHandler(
            InputElement.PointerWheelChangedEvent,
            (_, args) => {
                if (args.Delta.Y > 0) {
                    Push();
                }
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: true
        );

        // Keyboard reading upward.  A focused text box keeps its own
        // navigation keys.
        pane.AddHandler(
            InputElement.KeyDownEvent,
            (_, args) => {
                switch (args.Key) {
                    case Key.Up:
                    case Key.PageUp:
                    case Key.Home:
                        if (args.Source is not TextBox) {
                            Push();
                        }
                        break;
                }
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: true
        );

        // A trackpad's scroll gesture moving upward has a negative delta.
        pane.AddHandler(
            InputElement.ScrollGestureEvent,
            (_, args) => {
                if (args.Delta.Y < 0) {
                    Push();
                }
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: true
        );
    }

    // Rebinding the same session to the same rows leaves the pane where it is.
    public void Attach(
        TranscriptList rows,
        string key,
        TranscriptAnchor? start,
        Action<TranscriptAnchor?> scrolled,
        Func<CancellationToken, Task<bool>> loadOlder,
        Action release
    ) {
        // Both the key and the very same list instance must match; a new list under the same key
        // is bound again.
        if (owner?.Key == key && ReferenceEquals(list, rows)) {
            return;
        }

        list = rows;
        owner = new Owner(key, scrolled, loadOlder, release);

        // A saved position the history no longer has opens where everything
        // else does.
        follow.Open(
            start is null || rows.Rows.All(row => row.Key != start.Row)
        );
        // A saved anchor is only kept when the pane opens away from the latest row.
        this.start = follow.Following ? null : start;
        top = null;
        // Cancels any load still running for the previous owner, so its result cannot settle
        // against the new rows.
        ForgetLoads();
        reportTimer.Stop();
        Place();
    }

    public void Detach() {
        owner = null;
        list = null;
        start = null;
        top = null;
        ForgetLoads();
        reportTimer.Stop();
        latest.IsVisible = false;
    }

    // Whether the realized rows from the given position on fill the viewport.
    public bool FillsFrom(int position) {
        var current = list;
        // A pane not yet measured has no viewport, and this returns false rather than treating
        // nothing as filling it.
        if (current is null || pane.Viewport.Height <= 0) {
            return false;
        }

        var height = 0d;
        foreach (var container in current.Items.GetRealizedContainers()) {
            // Containers without a row, and rows above the position, do not count; nothing
            // requires the containers to come in row order.
            if (container.DataContext is not TranscriptRow row
                || row.Position < position) {
                continue;
            }

            height += container.Bounds.Height;
        }

        return height >= pane.Viewport.Height;
    }

    // A new window forgets what the previous one settled, and the pane is
    // measured again.
    public void Shown(int messageOffset, int messageCount) {
        if (window.Offset != messageOffset || window.Count != messageCount) {
            settled = null;
        }

        window = (messageOffset, messageCount);
        pane.InvalidateMeasure();
    }

    public bool Following => follow.Following;

    internal bool Held { get; private set; }

    // A selection that a copy can satisfy holds the location too: moving the
    // pane would move what the user is copying from.
    private bool Deferred => Held || (selection.CanCopy && !movedOn);

    public void Release() {
        // The release is recorded rather than dropped, and it runs once the hold and the copyable
        // selection both end.
        if (Deferred) {
            due = true;
            return;
        }

        owner?.Release();
    }

    private void EndHold() {
        Held = false;
        RunDue();
    }

    private void RunDue() {
        if (!due || Deferred) {
            return;
        }

        due = false;
        // A held release runs only if the pane is still following; one whose reader has scrolled
        // away is discarded.
        if (follow.Following) {
            owner?.Release();
        }
    }

    // Separate from the selection because the window can close while the
    // pane stays open: the subscription then belongs to a window that has
    // gone, and keeping it would hold that window and its root control.
    private void Watch(TopLevel? next) {
        if (watched is { } previous) {
            previous.RemoveHandler(InputElement.PointerPressedEvent, WindowPressed);
            previous.RemoveHandler(InputElement.GotFocusEvent, WindowFocused);
        }

        watched = next;
        if (next is null) {
            return;
        }

        // Tunnelling, so the press is seen before the control being moved on
        // to receives it.
        next.AddHandler(
            InputElement.PointerPressedEvent, WindowPressed,
            RoutingStrategies.Tunnel, handledEventsToo: true
        );
        next.AddHandler(
            InputElement.GotFocusEvent, WindowFocused,
            RoutingStrategies.Bubble, handledEventsToo: true
        );
    }

    private void WindowPressed(object? sender, PointerPressedEventArgs args) {
        // A press inside the selection area keeps the selection; only presses outside it count as
        // moving on.
        if (args.Source is Visual visual && selection.IsVisualAncestorOf(visual)) {
            return;
        }

        MoveOn();
    }

    private void WindowFocused(object? sender, FocusChangedEventArgs args) {
        // Only focus going to a text box outside the selection counts; focus on buttons and other
        // controls keeps it.
        if (args.Source is TextBox input && !selection.IsVisualAncestorOf(input)) {
            MoveOn();
        }
    }

    private void MoveOn() {
        movedOn = true;
        RunDue();
    }

    public void Latest() {
        start = null;
        follow.Latest();
        Place();
        Report();
    }

    private void OnScrolled() {
        if (owner is null) {
            return;
        }

        start = null;
        top = null;
        reportTimer.Stop();
        reportTimer.Start();
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e) {
        if (owner is null) {
            return;
        }

        Place();
    }

    private void Place() {
        if (list is null) {
            return;
        }

        if (start is { } anchor) {
            if (Container(anchor.Row) is { } container &&
                container.TranslatePoint(default, pane) is { } point) {
                // The anchor offset is the negated top of the row when reported, so adding it puts
                // the saved row back at the same viewport height.
                follow.Move(pane.Offset.Y + point.Y + anchor.Offset);
                // An anchor is applied once; if its row has no container yet, it stays and the
                // next scroll or bind tries again.
                start = null;
            }
        }
        else if (!follow.Following && pane.Offset.Y < AnchoringStarts &&
            top is { } held &&
            TopLevel.GetTopLevel(held.Row) is not null &&
            held.Row.TranslatePoint(default, Content()) is { } at &&
            Math.Abs(at.Y - held.Top) >= 0.5) {
            follow.Move(at.Y - held.Top);
        }

        // The top row is recorded only while at the top, so anchoring never acts on a position
        // further down.
        top = pane.Offset.Y < AnchoringStarts &&
            TopRow() is { } first &&
            Container(first.Key.Key) is { } row &&
            row.TranslatePoint(default, Content()) is { } position
            ? (row, position.Y)
            : null;

        latest.IsVisible = !follow.AtLatest;
    }

    // Reported after a pause rather than per position: a scroll bar held
    // across many positions, or the wheel, would otherwise rewrite the
    // stored location on every one.
    private void Report() {
        if (owner is not { } current) {
            return;
        }

        TranscriptAnchor? anchor = null;
        if (!follow.Following) {
            if (TopRow() is { } top) {
                // The row top is negative when it starts above the viewport; for example, a row 40
                // above is saved with offset 40.
                anchor = new TranscriptAnchor(top.Key.Key, -top.Position);
            }
        }

        current.Scrolled(anchor);
    }

    private void Push() {
        if (owner is null
            || pane.Offset.Y >= AnchoringStarts) {
            return;
        }

        // Only the first push sets the height, so later pushes measure growth from where reading
        // upward began.
        pushed ??= pane.Extent.Height;
        Evaluate();
    }

    private bool Short => pane.Viewport.Height > 0 &&
        pane.Extent.Height <= pane.Viewport.Height;

    private bool NearTop => !follow.Following && TopRow() is { } top &&
        MessagesBefore(top.Key) < PrefetchMessages;

    private void ForgetLoads() {
        loading?.Cancel();
        loading = null;
        settled = null;
        pushed = null;
    }

    private int MessagesBefore(TranscriptRow target) {
        var count = 0;
        foreach (var row in list?.Rows ?? []) {
            if (ReferenceEquals(row, target)) {
                break;
            }

            // An activity row stands for its count of messages, so a row grouping 5 adds 5 rather
            // than 1.
            count += row.Kind == TranscriptRowKind.Activity
                ? row.Activity!.Count
                : 1;
        }

        return count;
    }

    private async Task LoadOlderAsync(Owner current, (int Offset, int Count) from) {
        var load = loading = new CancellationTokenSource();
        var progressed = false;
        try {
            progressed = await current.LoadOlder(load.Token);
        } catch (OperationCanceledException) when (load.IsCancellationRequested) {
        } catch (Exception ex) {
            UiRegion.Log?.Invoke(new UiFailure("transcript-load-older", null, ex));
        } finally {
            // A newer load may already be in place; only this load clears its own slot.
            if (ReferenceEquals(loading, load)) {
                loading = null;
            }

            load.Dispose();
        }

        // A cancelled load, or one whose owner was replaced meanwhile, changes nothing.
        if (load.IsCancellationRequested || !ReferenceEquals(current, owner)) {
            return;
        }

        settled = (from, progressed);
        if (!progressed) {
            // A load that brought nothing ends the push, so a further push starts fresh.
            pushed = null;
        }
    }

    private Visual Content() => pane.Content as Visual ?? pane;

    private (TranscriptRow Key, double Position)? TopRow() {
        (TranscriptRow Key, double Position)? current = null;
        if (list is null) {
            return null;
        }

        foreach (var container in list.Items.GetRealizedContainers()) {
            if (container.DataContext is not TranscriptRow row ||
                container.TranslatePoint(default, pane) is not { } point ||
                point.Y + container.Bounds.Height <= 0) {
                continue;
            }

            if (current is not { } best || point.Y < best.Position) {
                current = (row, point.Y);
            }
        }

        return current;
    }

    private Control? Container(string key) {
        var rows = list?.Rows ?? [];
        for (var index = 0; index < rows.Count; index++) {
            if (rows[index].Key == key) {
                // Null when the row at this index is not realized.
                return list!.Items.ContainerFromIndex(index);
            }
        }

        return null;
    }

    private sealed record Owner(
        string Key,
        Action<TranscriptAnchor?> Scrolled,
        Func<CancellationToken, Task<bool>> LoadOlder,
        Action Release
    );
}
