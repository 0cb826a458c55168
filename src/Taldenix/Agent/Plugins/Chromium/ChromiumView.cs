/*
 * Shows a browser page's BGRA frames in an Avalonia control and turns the control's pointer,
 * wheel, key, text and focus events into browser commands. ShowFrame copies each frame into one
 * reused bitmap that Render stretches over the bounds, and size or scaling changes are reported
 * through browser.Resize. Most input goes through DeliverAsync, which logs failures instead of
 * throwing; pointer moves call MovePointer directly. A right-button release asks the page what is
 * under the pointer, stores the answer in the point field that CanCopy, CanCut and CanPaste read,
 * and then opens the edit menu. Edit shortcuts caught in OnKeyDown run the Copy, Cut, Paste and
 * SelectAll page scripts through GuardAsync instead of sending a key-down.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Chromium.Contracts;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Plugins.Chromium;

/// <summary>Draws a BGRA frame from Chromium and sends normalized pointer and keyboard input to it.</summary>
internal sealed class ChromiumView : Control, IDisposable, ITextEditTarget, IEditCommandTarget {
    private readonly ChromiumBrowser browser;
    private readonly IChromiumPageScripts page;
    private readonly IClipboardService clipboard;
    private WriteableBitmap? bitmap;
    private TopLevel? topLevel;
    /// <summary>
    /// Editable and selection flags from the last right-click probe; until the first menu opens
    /// both are false, so every Can* property reports false.
    /// </summary>
    private (bool Editable, bool Selection) point;

    internal ChromiumView(ChromiumBrowser browser, IChromiumPageScripts page, IClipboardService clipboard) {
        this.browser = browser;
        this.page = page;
        this.clipboard = clipboard;
        // Focusable lets the control receive the key and text events it forwards.
        Focusable = true;
        ClipToBounds = true;
        // Marks context requests handled so no built-in context menu opens; the menu is opened
        // from OnPointerReleased instead.
        AddHandler(ContextRequestedEvent, (_, args) => args.Handled = true, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <inheritdoc />
    public bool CanCopy => point.Selection;

    /// <inheritdoc />
    public bool CanCut => point.Selection && point.Editable;

    /// <inheritdoc />
    public bool CanPaste => point.Editable;

    /// <inheritdoc />
    public void Copy() => _ = GuardAsync(() => CopyAsync());

    /// <inheritdoc />
    public void Cut() => _ = GuardAsync(async () => {
        // The page is asked to delete only when text reached the clipboard and the focused element
        // is editable, so a failed copy never removes text.
        var (copied, editable) = await CopyAsync().ConfigureAwait(true);
        if (copied && editable) await page.EvaluateAsync("(() => { document.execCommand('delete'); return null; })()", CancellationToken.None).ConfigureAwait(true);
    });

    /// <inheritdoc />
    public void Paste() => _ = GuardAsync(async () => {
        // Null or empty clipboard text skips typing.
        var text = await clipboard.ReadTextAsync(this).ConfigureAwait(true);
        if (!string.IsNullOrEmpty(text)) await page.TypeAsync(text, CancellationToken.None).ConfigureAwait(true);
    });

    /// <inheritdoc />
    public void SelectAll() => _ = GuardAsync(() => page.EvaluateAsync(
        "(() => {const textual = new Set(['text', 'search', 'url', 'tel', 'password', 'email', 'number']);\n" +
        "const field = e => !!e && (e.tagName === 'TEXTAREA' || (e.tagName === 'INPUT' && textual.has((e.type || 'text').toLowerCase())));\n" +
        "const selection = () => {\n" +
        "  const e = document.activeElement;\n" +
        "  if (field(e)) {\n" +
        "    let text = '';\n" +
        "    try { text = e.type === 'password' ? '' : e.value.substring(e.selectionStart ?? 0, e.selectionEnd ?? 0); } catch { text = ''; }\n" +
        "    return { text, editable: true };\n" +
        "  }\n" +
        "  return { text: String(window.getSelection() ?? ''), editable: !!(e && e.isContentEditable) };\n" +
        "};const e = document.activeElement;\n" +
        "if (field(e)) { e.select(); return null; }\n" +
        "if (e && e.isContentEditable) {\n" +
        "  const range = document.createRange();\n" +
        "  range.selectNodeContents(e);\n" +
        "  const chosen = window.getSelection();\n" +
        "  chosen.removeAllRanges();\n" +
        "  chosen.addRange(range);\n" +
        "  return null;\n" +
        "}\n" +
        "document.execCommand('selectAll');\n" +
        "return null;\n" +
        "})()", CancellationToken.None));

    private async Task<(bool Text, bool Editable)> CopyAsync() {
        // The script returns the selected part of a focused text input or textarea (empty for
        // password fields) or else the document selection, plus whether the focus can be edited;
        // ReadSelection turns that result into the tuple.
        var (text, editable) = ChromiumEditing.ReadSelection(await page.EvaluateAsync(
            "(() => {const textual = new Set(['text', 'search', 'url', 'tel', 'password', 'email', 'number']);\n" +
            "const field = e => !!e && (e.tagName === 'TEXTAREA' || (e.tagName === 'INPUT' && textual.has((e.type || 'text').toLowerCase())));\n" +
            "const selection = () => {\n" +
            "  const e = document.activeElement;\n" +
            "  if (field(e)) {\n" +
            "    let text = '';\n" +
            "    try { text = e.type === 'password' ? '' : e.value.substring(e.selectionStart ?? 0, e.selectionEnd ?? 0); } catch { text = ''; }\n" +
            "    return { text, editable: true };\n" +
            "  }\n" +
            "  return { text: String(window.getSelection() ?? ''), editable: !!(e && e.isContentEditable) };\n" +
            "};return selection(); })()", CancellationToken.None).ConfigureAwait(true));
        // Short-circuits: empty text skips the clipboard call and reports false for Text.
        return (text.Length > 0 && await clipboard.CopyTextAsync(this, text).ConfigureAwait(true), editable);
    }

    private async Task ShowMenuAsync(Point at) {
        // Refreshes the flags at the click point before choosing the menu, so CanCut and CanPaste
        // match the element under the pointer.
        point = ChromiumEditing.ReadPoint(await page.EvaluateAsync(ChromiumEditing.PointScript(at.X, at.Y), CancellationToken.None).ConfigureAwait(true));
        (point.Editable ? SelectionMenu.TextBox : SelectionMenu.Text).ShowAt(this, true);
    }

    /// <summary>
    /// Wraps fire-and-forget edit commands so exceptions are traced instead of escaping an
    /// unobserved task; ConfigureAwait(true) keeps continuations on the calling thread, which
    /// ShowMenuAsync needs to open the menu.
    /// </summary>
    private static async Task GuardAsync(Func<Task> edit) {
        try {
            await edit().ConfigureAwait(true);
        }
        catch (Exception problem) {
            Trace.TraceError("The Chromium page could not run an edit command. {0}", problem);
        }
    }

    private Action? EditFor(KeyEventArgs e) {
        // Without application platform settings no shortcut is intercepted and every key goes to
        // the page.
        var keys = Application.Current?.PlatformSettings?.HotkeyConfiguration;
        if (keys is null) return null;
        // Checked in the order copy, cut, paste, select all; the first matching gesture wins.
        if (keys.Copy.Any(gesture => gesture.Matches(e))) return Copy;
        if (keys.Cut.Any(gesture => gesture.Matches(e))) return Cut;
        if (keys.Paste.Any(gesture => gesture.Matches(e))) return Paste;
        return keys.SelectAll.Any(gesture => gesture.Matches(e)) ? SelectAll : null;
    }

    /// <inheritdoc />
    public override void Render(DrawingContext context) {
        base.Render(context);
        // The whole frame is stretched over the bounds, e.g. a 1600×1200 frame drawn into 800×600
        // bounds at half size.
        if (bitmap is not null) context.DrawImage(bitmap, new Rect(bitmap.Size), new Rect(Bounds.Size));
    }

    /// <summary>Copies a BGRA frame from Chromium into the reusable screen bitmap.</summary>
    internal void ShowFrame(byte[] pixels, int width, int height) {
        // A null bitmap also compares unequal, so the first frame creates it; later frames reuse
        // it until the dimensions change.
        if (bitmap?.PixelSize != new PixelSize(width, height)) {
            bitmap?.Dispose();
            // 96 DPI makes bitmap.Size equal its pixel size, which Render uses as the source
            // rectangle.
            bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        }
        using var image = bitmap.Lock();
        // Copies row by row because the bitmap's RowBytes can exceed width × 4, while the source
        // array is read as tightly packed rows; width 100 reads 400 bytes per row from offset row
        // × 400. The array must hold at least width × height × 4 bytes.
        for (var row = 0; row < height; row++)
            Marshal.Copy(pixels, row * width * 4, image.Address + row * image.RowBytes, width * 4);
        InvalidateVisual();
    }

    /// <inheritdoc />
    public void Dispose() {
        // After disposal Render draws nothing; a later ShowFrame creates a new bitmap.
        bitmap?.Dispose();
        bitmap = null;
        InvalidateVisual();
    }

    /// <summary>Shows the cursor requested by the embedded Chromium page.</summary>
    internal void ChangeCursor(string cursor) => Cursor = new Cursor(cursor switch {
        "hand" => StandardCursorType.Hand,
        "text" => StandardCursorType.Ibeam,
        "wait" => StandardCursorType.Wait,
        "resize-ew" => StandardCursorType.SizeWestEast,
        "resize-ns" => StandardCursorType.SizeNorthSouth,
        "move" => StandardCursorType.SizeAll,
        _ => StandardCursorType.Arrow
    });

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        // The top level is kept so the scaling handler is removed from the same instance on
        // detach.
        topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is not null) topLevel.ScalingChanged += ScalingChanged;
        UpdateSize();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
        if (topLevel is not null) topLevel.ScalingChanged -= ScalingChanged;
        topLevel = null;
        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnSizeChanged(SizeChangedEventArgs e) {
        base.OnSizeChanged(e);
        UpdateSize();
    }

    private void ScalingChanged(object? sender, EventArgs e) => UpdateSize();

    private void UpdateSize() {
        // Skips zero-size layouts; sizes round up to whole units, e.g. 800.4 becomes 801, and
        // scaling defaults to 1 when no top level is known.
        if (Bounds.Width > 0 && Bounds.Height > 0)
            browser.Resize((int)Math.Ceiling(Bounds.Width), (int)Math.Ceiling(Bounds.Height), topLevel?.RenderScaling ?? 1);
    }

    protected override void OnPointerMoved(PointerEventArgs e) {
        base.OnPointerMoved(e);
        var point = e.GetPosition(this);
        // Moves bypass DeliverAsync; the modifier bits include held buttons, so a drag carries its
        // button state.
        browser.MovePointer(point.X, point.Y, Modifiers(e.KeyModifiers, e.GetCurrentPoint(this).Properties));
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e) {
        base.OnPointerPressed(e);
        // Focus routes later key and text input here; capture keeps moves and the release coming
        // when the pointer leaves the bounds.
        Focus();
        e.Pointer.Capture(this);
        // ClickCount passes double and triple clicks through.
        SendPointer(e, "down", e.ClickCount);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e) {
        base.OnPointerReleased(e);
        SendPointer(e, "up", 1);
        e.Pointer.Capture(null);
        e.Handled = true;
        // The menu opens only after the up event has been sent for the right button.
        if (e.InitialPressMouseButton == MouseButton.Right) _ = GuardAsync(() => ShowMenuAsync(e.GetPosition(this)));
    }

    private void SendPointer(PointerEventArgs e, string kind, int clicks) {
        var point = e.GetCurrentPoint(this);
        // Read from this event's update kind; anything other than right or middle is sent as left.
        var button = point.Properties.PointerUpdateKind switch {
            PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => "right",
            PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => "middle",
            _ => "left"
        };
        // The last two zeros are the wheel deltas, unused for button events.
        _ = DeliverAsync(new MouseBrowser(Guid.Empty, kind, point.Position.X, point.Position.Y, button, clicks, Modifiers(e.KeyModifiers, point.Properties), 0, 0));
    }

    protected override void OnPointerExited(PointerEventArgs e) {
        base.OnPointerExited(e);
        var point = e.GetPosition(this);
        _ = DeliverAsync(new MouseBrowser(Guid.Empty, "leave", point.X, point.Y, "left", 1, 0, 0, 0));
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e) {
        base.OnPointerWheelChanged(e);
        var point = e.GetCurrentPoint(this);
        // Deltas scale by 120 with sign kept, so one notch with Delta.Y of 1 sends 120.
        _ = DeliverAsync(new MouseBrowser(Guid.Empty, "wheel", point.Position.X, point.Position.Y, "left", 1, Modifiers(e.KeyModifiers, point.Properties), e.Delta.X * 120, e.Delta.Y * 120));
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        // Handled before dispatch so keys never bubble; a matched shortcut sends no key-down,
        // though OnKeyUp still sends its key-up.
        e.Handled = true;
        if (EditFor(e) is { } edit) edit();
        else SendKey(e, "down");
    }

    protected override void OnKeyUp(KeyEventArgs e) {
        base.OnKeyUp(e);
        SendKey(e, "up");
        e.Handled = true;
    }

    private void SendKey(KeyEventArgs e, string kind) {
        // Maps keys to Windows virtual-key codes, relying on contiguous enum ranges: Key.C gives
        // 65 + 2 = 67, Key.F5 gives 116. Unmapped keys send 0.
        var key = e.Key switch {
            >= Key.A and <= Key.Z => 65 + (int)e.Key - (int)Key.A,
            >= Key.D0 and <= Key.D9 => 48 + (int)e.Key - (int)Key.D0,
            >= Key.NumPad0 and <= Key.NumPad9 => 96 + (int)e.Key - (int)Key.NumPad0,
            >= Key.F1 and <= Key.F24 => 112 + (int)e.Key - (int)Key.F1,
            Key.LeftShift or Key.RightShift => 16,
            Key.LeftCtrl or Key.RightCtrl => 17,
            Key.LeftAlt or Key.RightAlt => 18,
            Key.LWin => 91,
            Key.RWin => 92,
            Key.CapsLock => 20,
            Key.Back => 8,
            Key.Tab => 9,
            Key.Return => 13,
            Key.Escape => 27,
            Key.Space => 32,
            Key.Prior => 33,
            Key.Next => 34,
            Key.End => 35,
            Key.Home => 36,
            Key.Left => 37,
            Key.Up => 38,
            Key.Right => 39,
            Key.Down => 40,
            Key.Insert => 45,
            Key.Delete => 46,
            Key.NumLock => 144,
            Key.Scroll => 145,
            Key.OemSemicolon => 186,
            Key.OemPlus => 187,
            Key.OemComma => 188,
            Key.OemMinus => 189,
            Key.OemPeriod => 190,
            Key.OemQuestion => 191,
            Key.OemTilde => 192,
            Key.OemOpenBrackets => 219,
            Key.OemPipe => 220,
            Key.OemCloseBrackets => 221,
            Key.OemQuotes => 222,
            Key.Multiply => 106,
            Key.Add => 107,
            Key.Subtract => 109,
            Key.Decimal => 110,
            Key.Divide => 111,
            _ => 0
        };
        _ = DeliverAsync(new KeyBrowser(Guid.Empty, kind, key, 0, 0, Modifiers(e.KeyModifiers)));
    }

    protected override void OnTextInput(TextInputEventArgs e) {
        base.OnTextInput(e);
        // Typed text travels separately from key codes; empty text is dropped.
        if (!string.IsNullOrEmpty(e.Text))
            _ = DeliverAsync(new TextBrowser(Guid.Empty, e.Text));
        e.Handled = true;
    }

    protected override void OnGotFocus(FocusChangedEventArgs e) {
        base.OnGotFocus(e);
        _ = DeliverAsync(new FocusBrowser(Guid.Empty, true));
    }

    protected override void OnLostFocus(FocusChangedEventArgs e) {
        base.OnLostFocus(e);
        _ = DeliverAsync(new FocusBrowser(Guid.Empty, false));
    }

    private async Task DeliverAsync(BrowserCommand command) {
        try {
            // ConfigureAwait(false) because the continuation only logs and never touches the
            // control.
            await browser.SendInputAsync(command).ConfigureAwait(false);
        }
        catch (Exception problem) {
            Trace.TraceError("The Chromium page could not receive input. {0}", problem);
        }
    }

    /// <summary>
    /// Bit flags: Shift 2, Control 4, Alt 8, left button 16, middle 32, right 64, Meta 128;
    /// Ctrl+Shift with the left button held gives 2 | 4 | 16 = 22. Key events pass no pointer, so
    /// their button bits stay zero.
    /// </summary>
    private static int Modifiers(KeyModifiers keys, PointerPointProperties? pointer = null) =>
        (keys.HasFlag(KeyModifiers.Shift) ? 2 : 0) |
        (keys.HasFlag(KeyModifiers.Control) ? 4 : 0) |
        (keys.HasFlag(KeyModifiers.Alt) ? 8 : 0) |
        (keys.HasFlag(KeyModifiers.Meta) ? 128 : 0) |
        (pointer?.IsLeftButtonPressed == true ? 16 : 0) |
        (pointer?.IsMiddleButtonPressed == true ? 32 : 0) |
        (pointer?.IsRightButtonPressed == true ? 64 : 0);
}
