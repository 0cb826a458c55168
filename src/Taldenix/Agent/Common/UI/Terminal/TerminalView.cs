/*
 * Hosts one TerminalControl behind a HostTransport and makes it the control's whole template.
 * Keystrokes leave as InputReceived bytes and resizes as ScreenSizeChanged, while Write pushes
 * output back in through the transport's receive path. A tunnelling key handler takes the copy and
 * select-all gestures, and the terminal itself handles only paste. The allSelected flag marks
 * Select All: while it is set, Copy captures the whole history buffer instead of the terminal's
 * selection. Any non-modifier key, or any press other than the right button, clears the flag.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using TeltaLia.Avalonia.Controls;
using TeltaLia.Avalonia.Services;
using TeltaLia.Terminal;
using TeltaLia.Terminal.Services;
using TeltaLia.Terminal.Transport.Ssh;
using TeltaLia.Terminal.Transport.Ssh.SshNet;
using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Agent.Common.UI.Terminal;

/// <summary>
/// The repo's interactive shell surface. TeltaLia owns PTY discovery, the VT stream, and
/// the skia-composited cell grid; this class contributes the host transport, selection adapter,
/// scrollback limit, and the resource-bound colours and fonts.
/// </summary>
public sealed class TerminalView : TemplatedControl, IDisposable, IEditCommandTarget
{
    private const int Scrollback = 10000;
    /// <summary>
    /// Caps a whole-buffer copy at 4,194,304 characters, which is 4 × 1024 × 1024.
    /// </summary>
    private const int MaxCopiedCharacters = 4_194_304;

    internal TerminalKeys Keys { get; }
    private readonly HostTransport transport;
    private readonly TerminalControl terminal;
    private bool disposed;
    private bool allSelected;

    /// <summary>A view with the copy, paste and select-all keys of the running platform.</summary>
    public TerminalView() : this(Avalonia.Application.Current?.PlatformSettings?.HotkeyConfiguration is { } platform ? KeysFor(platform)
        : new TerminalKeys(new KeyGesture(Key.C, KeyModifiers.Control | KeyModifiers.Shift), new KeyGesture(Key.V, KeyModifiers.Control | KeyModifiers.Shift), new KeyGesture(Key.A, KeyModifiers.Control | KeyModifiers.Shift))) { }

    /// <summary>
    /// The parameterless constructor supplies the platform's keys, or Ctrl+Shift+C, V and A when no
    /// application or hotkey configuration is available.
    /// </summary>
    internal TerminalView(TerminalKeys keys)
    {
        Keys = keys;
        // Each transport callback raises one of the view's events with the view as sender, and
        // resize dimensions keep only columns and rows.
        transport = new HostTransport(
            bytes => InputReceived?.Invoke(this, bytes),
            dimensions => ScreenSizeChanged?.Invoke(
                this, new TerminalSize(dimensions.Columns, dimensions.Rows)));
        terminal = new TerminalControl(
            new TerminalSessionService(),
            new DefaultTerminalInputAdapter(),
            new RoutedTerminalSelection(this),
            new DefaultTerminalScrollService(),
            new DefaultVtProcessorFactory(new BasicVtProcessorOptions()),
            new DefaultPtyFactory(),
            new NullSshCredentialProvider(),
            new KnownHostsSshHostKeyValidator(),
            new HostTransport.Factory(transport))
        {
            // The 80×24 grid matches the session dimensions passed to StartSessionAsync below.
            Columns = 80,
            Rows = 24,
            ScrollbackLimit = Scrollback,
            ShortcutConfiguration = new TerminalShortcutConfiguration(
                copyGestures: [],
                pasteGestures: [new TerminalShortcutGesture(Keys.Paste.Key, Keys.Paste.KeyModifiers)],
                selectAllGestures: [],
                searchGestures: []),
            ContextFlyout = SelectionMenu.Terminal,
        };

        // Tunnel routing lets HandleKeyDown see and mark keys handled before the terminal
        // processes them.
        terminal.AddHandler(InputElement.KeyDownEvent, HandleKeyDown, RoutingStrategies.Tunnel);
        // Any pointer press other than the context-menu button settles Select All and leaves
        // ordinary terminal selection running.
        terminal.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
            {
                if (!e.GetCurrentPoint(terminal).Properties.IsRightButtonPressed) allSelected = false;
            },
            RoutingStrategies.Tunnel, handledEventsToo: true);
        // The session start is not awaited. These options carry Id, so the factory returns this
        // view's transport, and 640×384 pixels gives 8×16 pixels per cell.
        _ = terminal.StartSessionAsync(new HostTransport.Options(new TerminalSessionDimensions(80, 24, 640, 384)));

        AutomationProperties.SetName(terminal, "Terminal");
        Template = new FuncControlTemplate<TerminalView>((view, _) => view.terminal);
        Follow("panel", colour => terminal.DefaultBackground = colour);
        Follow("text", colour => terminal.DefaultForeground = colour);
        // A FontFamily with names yields its first name, a string is used as is, and any other
        // value falls back to Menlo.
        terminal.Bind(TerminalControl.FontFamilyNameProperty,
            this.GetResourceObservable("font-code",
                static value => value is Avalonia.Media.FontFamily family && family.FamilyNames.Count > 0
                    ? family.FamilyNames[0]
                    : value as string ?? "Menlo"));
        terminal.Bind(TerminalControl.TerminalFontSizeProperty,
            this.GetResourceObservable("font-size-code", static value => value is double size ? size : 13.0));
    }

    public event EventHandler<ReadOnlyMemory<byte>>? InputReceived;
    public event EventHandler<TerminalSize>? ScreenSizeChanged;

    /// <summary>The current grid, readable without the Size event's args type.</summary>
    public TerminalSize Size => new(terminal.Columns, terminal.Rows);

    /// <summary>
    /// This is true under Select All even when the terminal has no selection of its own.
    /// </summary>
    public bool CanCopy => allSelected || terminal.HasSelection;

    public static TerminalKeys KeysFor(PlatformHotkeyConfiguration platform)
    {
        ArgumentNullException.ThrowIfNull(platform);
        var modifiers = platform.CommandModifiers;
        // Control-based platforms gain Shift, so Ctrl+C becomes Ctrl+Shift+C, while a command
        // modifier without Control is kept unchanged.
        if (modifiers.HasFlag(KeyModifiers.Control)) modifiers |= KeyModifiers.Shift;
        return new TerminalKeys(
            new KeyGesture(Key.C, modifiers),
            new KeyGesture(Key.V, modifiers),
            new KeyGesture(Key.A, modifiers));
    }

    /// <summary>Copy the whole buffer through the common seam, or the active selection.</summary>
    public void Copy()
    {
        if (allSelected)
        {
            // The request is started without awaiting it.
            TextCopy.RequestAsync(this, WholeBuffer());
            return;
        }

        _ = terminal.CopySelectionAsync();
    }

    public void SelectAll()
    {
        allSelected = true;
        // The terminal draws the highlight, and the flag routes the next Copy to WholeBuffer.
        terminal.SelectAll();
    }

    public void Paste() => _ = terminal.PasteAsync();

    /// <summary>Stream content bytes into the terminal's receive path.</summary>
    public void Write(ReadOnlySpan<byte> output)
    {
        // After Dispose, and for empty output, nothing is delivered. Otherwise the bytes are
        // copied because Deliver takes an array.
        if (disposed || output.IsEmpty)
        {
            return;
        }

        transport.Deliver(output.ToArray());
    }

    public void FocusScreen() => terminal.Focus();

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Stops the PTY first, then the transport, then the session service if it is disposable. A
        // second call returns at the flag.
        terminal.StopPty();
        transport.Dispose();
        (terminal.TerminalSessionService as IDisposable)?.Dispose();
    }

    private string WholeBuffer()
    {
        if (terminal.GetHistoryBufferInfo(out var buffer) != TerminalHistoryStatus.Success || buffer is null)
        {
            return string.Empty;
        }

        // Asks for at least one line even when the available range is empty, with the characters
        // capped at MaxCopiedCharacters.
        var lineCount = Math.Max(1, buffer.AvailableRange.Count);
        var request = new TerminalHistoryCaptureRequest(lineCount, MaxCopiedCharacters);
        TerminalHistorySnapshot? snapshot = null;
        if (terminal.CaptureHistory(ref request, ref snapshot) != TerminalHistoryStatus.Success
            || snapshot is null)
        {
            return string.Empty;
        }

        var text = new StringBuilder();
        for (var rowIndex = 0; rowIndex < snapshot.Rows.Length; rowIndex++)
        {
            var row = snapshot.Rows[rowIndex];
            text.Append(row.Text);
            // A newline is added only between rows that do not wrap into the next one. For
            // example, "ab" (wrapping), "cd", "ef" gives "abcd\nef", with no trailing newline.
            if (!row.WrapsToNext && rowIndex < snapshot.Rows.Length - 1)
            {
                text.Append('\n');
            }
        }

        return text.ToString();
    }

    private void HandleKeyDown(object? sender, KeyEventArgs e)
    {
        // Copy and select-all gestures are marked handled so the terminal never receives them.
        if (Keys.Copy.Matches(e))
        {
            Copy();
            e.Handled = true;
            return;
        }

        if (Keys.SelectAll.Matches(e))
        {
            SelectAll();
            e.Handled = true;
            return;
        }

        // Any other key ends Select All, so a later copy takes the terminal's own selection.
        // Modifier-only presses change nothing.
        if (e.Key is not (Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin))
        {
            allSelected = false;
        }
    }

    private void Follow(string token, Action<Avalonia.Media.Color> apply)
    {
        Avalonia.Media.Color? applied = null;
        // Only Color values are applied, and only when they differ from the last colour applied,
        // so repeats and non-colour values are ignored.
        this.GetResourceObservable(token).Subscribe(new Observer(value =>
        {
            if (value is Avalonia.Media.Color colour && colour != applied)
            {
                applied = colour;
                apply(colour);
            }
        }));
    }

    /// <summary>
    /// Adapts a callback to IObserver. Completion and errors are ignored.
    /// </summary>
    private sealed class Observer(Action<object?> next) : IObserver<object?>
    {
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(object? value) => next(value);
    }
}
