// Stand-in for the TeltaLia terminal library (no registry serves it): the Avalonia control that
// shows a terminal session, and the services it is composed from, written from the calls
// Taldenix's TerminalView makes.
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using TeltaLia.Avalonia.Controls;
using TeltaLia.Avalonia.Rendering;
using TeltaLia.Terminal;
using TeltaLia.Terminal.Services;
using TeltaLia.Terminal.Transport.Ssh;

namespace TeltaLia.Avalonia.Services
{
    public sealed record TerminalShortcutGesture(Key Key, KeyModifiers Modifiers)
    {
        public bool Matches(KeyEventArgs e) => e.Key == Key && e.KeyModifiers == Modifiers;
    }

    /// <summary>The gestures the control claims for itself; an empty list claims none.</summary>
    public sealed class TerminalShortcutConfiguration(
        IReadOnlyList<TerminalShortcutGesture> copyGestures,
        IReadOnlyList<TerminalShortcutGesture> pasteGestures,
        IReadOnlyList<TerminalShortcutGesture> selectAllGestures,
        IReadOnlyList<TerminalShortcutGesture> searchGestures)
    {
        public IReadOnlyList<TerminalShortcutGesture> Copy { get; } = copyGestures;
        public IReadOnlyList<TerminalShortcutGesture> Paste { get; } = pasteGestures;
        public IReadOnlyList<TerminalShortcutGesture> SelectAll { get; } = selectAllGestures;
        public IReadOnlyList<TerminalShortcutGesture> Search { get; } = searchGestures;
    }

    /// <summary>How pasted text is sent: wrapped in bracketed-paste markers or as typed.</summary>
    public sealed record TerminalPasteRequest(bool Bracketed);

    /// <summary>Turns keys into the bytes a terminal program expects.</summary>
    public interface ITerminalInputAdapter
    {
        /// <summary>The sequence for a key press, or null when the key is left to text input.</summary>
        string? Translate(Key key, KeyModifiers modifiers);
    }

    public sealed class DefaultTerminalInputAdapter : ITerminalInputAdapter
    {
        public string? Translate(Key key, KeyModifiers modifiers)
        {
            if (modifiers == KeyModifiers.Control && key is >= Key.A and <= Key.Z)
                return ((char)(key - Key.A + 1)).ToString();
            return key switch
            {
                Key.Enter => "\r",
                Key.Back => "\u007f",
                Key.Tab => modifiers.HasFlag(KeyModifiers.Shift) ? "\u001b[Z" : "\t",
                Key.Escape => "\u001b",
                Key.Up => "\u001b[A",
                Key.Down => "\u001b[B",
                Key.Right => "\u001b[C",
                Key.Left => "\u001b[D",
                Key.Home => "\u001b[H",
                Key.End => "\u001b[F",
                Key.Insert => "\u001b[2~",
                Key.Delete => "\u001b[3~",
                Key.PageUp => "\u001b[5~",
                Key.PageDown => "\u001b[6~",
                _ => null
            };
        }
    }

    /// <summary>Moves the view through the scrollback.</summary>
    public interface ITerminalScrollService
    {
        void Scroll(TerminalPresenter presenter, TerminalScreen screen, int lines);
    }

    public sealed class DefaultTerminalScrollService : ITerminalScrollService
    {
        /// <summary>Positive lines scroll back into history; the offset stays within the scrollback.</summary>
        public void Scroll(TerminalPresenter presenter, TerminalScreen screen, int lines) =>
            presenter.ScrollOffset = Math.Clamp(presenter.ScrollOffset + lines, 0, screen.ScreenStart);
    }

    public interface ITerminalSelectionService
    {
        Task CopySelectionAsync(Control control, ITerminalSessionService sessionService, TerminalScreen screen, SkiaTerminalRenderer renderer);

        Task PasteAsync(Control control, Action<string> sendInput);

        Task PasteAsync(Control control, Action<string> sendInput, TerminalPasteRequest request);

        void ClearSelection(TerminalScreen screen, SkiaTerminalRenderer renderer, TerminalPresenter presenter);
    }

    public sealed class DefaultTerminalSelectionService : ITerminalSelectionService
    {
        public async Task CopySelectionAsync(Control control, ITerminalSessionService sessionService, TerminalScreen screen, SkiaTerminalRenderer renderer)
        {
            if (control is not TerminalControl { Presenter: var presenter } || presenter.SelectedText(screen) is not { Length: > 0 } text)
                return;
            if (TopLevel.GetTopLevel(control)?.Clipboard is { } clipboard)
                await clipboard.SetTextAsync(text);
        }

        public Task PasteAsync(Control control, Action<string> sendInput) =>
            PasteAsync(control, sendInput, new TerminalPasteRequest(false));

        public async Task PasteAsync(Control control, Action<string> sendInput, TerminalPasteRequest request)
        {
            if (TopLevel.GetTopLevel(control)?.Clipboard is not { } clipboard)
                return;
            var text = await clipboard.TryGetTextAsync();
            if (string.IsNullOrEmpty(text))
                return;
            // Line breaks go out as the carriage returns a typed Enter would send.
            text = text.Replace("\r\n", "\r").Replace('\n', '\r');
            sendInput(request.Bracketed ? "\u001b[200~" + text + "\u001b[201~" : text);
        }

        public void ClearSelection(TerminalScreen screen, SkiaTerminalRenderer renderer, TerminalPresenter presenter)
        {
            presenter.Anchor = presenter.Focus = null;
            renderer.Invalidate();
        }
    }
}

namespace TeltaLia.Avalonia.Rendering
{
    /// <summary>
    /// Draws the visible part of a screen as a monospaced grid: one text run per line, the
    /// selection under it and the cursor over it. Avalonia's Skia backend does the painting.
    /// </summary>
    public sealed class SkiaTerminalRenderer
    {
        private Typeface typeface = new(FontFamily.Default);
        private double fontSize = 13;

        public event Action? Invalidated;

        public Size CellSize { get; private set; } = new(8, 16);

        public void SetFont(string family, double size)
        {
            typeface = new Typeface(new FontFamily(family));
            fontSize = size > 0 ? size : 13;
            var sample = Text("M", Brushes.Black);
            CellSize = new Size(Math.Max(1, sample.WidthIncludingTrailingWhitespace), Math.Max(1, sample.Height));
            Invalidate();
        }

        public void Invalidate() => Invalidated?.Invoke();

        public void Render(DrawingContext context, Size size, TerminalScreen screen, TerminalPresenter presenter, Color background, Color foreground, bool showCursor)
        {
            context.FillRectangle(new SolidColorBrush(background), new Rect(size));
            var text = new SolidColorBrush(foreground);
            var wash = new SolidColorBrush(foreground, 0.3);
            int first = screen.ScreenStart - presenter.ScrollOffset;
            var range = presenter.Range();
            for (int row = 0; row < screen.Rows; row++)
            {
                int index = first + row;
                if (index < 0 || index >= screen.LineCount)
                    continue;
                double y = row * CellSize.Height;
                if (range is var (start, end) && index >= start.Line && index <= end.Line)
                {
                    int from = index == start.Line ? start.Column : 0;
                    int to = index == end.Line ? end.Column : screen.Columns;
                    context.FillRectangle(wash, new Rect(from * CellSize.Width, y, Math.Max(0, to - from) * CellSize.Width, CellSize.Height));
                }
                var line = Enumerable.Range(0, screen.Columns).Select(column => screen.Cell(index, column) ?? " ");
                context.DrawText(Text(string.Concat(line).TrimEnd(), text), new Point(0, y));
            }
            if (showCursor && presenter.ScrollOffset == 0)
                context.FillRectangle(wash, new Rect(screen.CursorColumn * CellSize.Width, screen.CursorRow * CellSize.Height, CellSize.Width, CellSize.Height));
        }

        private FormattedText Text(string text, IBrush brush) =>
            new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, brush);
    }
}

namespace TeltaLia.Avalonia.Controls
{
    using TeltaLia.Avalonia.Services;

    /// <summary>What the control shows of its screen: the scroll position and the selection.</summary>
    public sealed class TerminalPresenter
    {
        /// <summary>Lines scrolled back from the live screen; 0 follows the output.</summary>
        public int ScrollOffset { get; set; }

        public (int Line, int Column)? Anchor { get; set; }

        public (int Line, int Column)? Focus { get; set; }

        public bool HasSelection => Range() is not null;

        public ((int Line, int Column) Start, (int Line, int Column) End)? Range()
        {
            if (Anchor is not { } a || Focus is not { } f || a == f)
                return null;
            return a.CompareTo(f) < 0 ? (a, f) : (f, a);
        }

        /// <summary>The selected text; wrapped lines join without a break.</summary>
        public string SelectedText(TerminalScreen screen)
        {
            if (Range() is not var (start, end))
                return string.Empty;
            var text = new System.Text.StringBuilder();
            for (int index = Math.Max(0, start.Line); index <= end.Line && index < screen.LineCount; index++)
            {
                int from = index == start.Line ? start.Column : 0;
                int to = index == end.Line ? end.Column : screen.Columns;
                text.Append(string.Concat(Enumerable.Range(from, Math.Max(0, Math.Min(to, screen.Columns) - from))
                    .Select(column => screen.Cell(index, column) ?? " ")).TrimEnd());
                if (index < end.Line && !screen.LineWraps(index))
                    text.Append('\n');
            }
            return text.ToString();
        }
    }

    /// <summary>
    /// A terminal: it starts a session over a transport from its factory, draws the session's
    /// screen, sends keys and text input to it, selects with the mouse and scrolls the history.
    /// </summary>
    public sealed class TerminalControl : Control
    {
        public static readonly StyledProperty<string> FontFamilyNameProperty =
            AvaloniaProperty.Register<TerminalControl, string>(nameof(FontFamilyName), "monospace");

        public static readonly StyledProperty<double> TerminalFontSizeProperty =
            AvaloniaProperty.Register<TerminalControl, double>(nameof(TerminalFontSize), 13);

        private readonly ITerminalInputAdapter input;
        private readonly ITerminalSelectionService selection;
        private readonly ITerminalScrollService scroll;
        private readonly IVtProcessorFactory processors;
        private readonly ITerminalTransportFactory transports;
        private readonly SkiaTerminalRenderer renderer = new();
        private TerminalScreen? screen;
        private Color background = Colors.Black;
        private Color foreground = Colors.White;
        private bool selecting;

        public TerminalControl(
            ITerminalSessionService sessionService,
            ITerminalInputAdapter inputAdapter,
            ITerminalSelectionService selectionService,
            ITerminalScrollService scrollService,
            IVtProcessorFactory processorFactory,
            IPtyFactory ptyFactory,
            ISshCredentialProvider credentials,
            ISshHostKeyValidator hostKeys,
            ITerminalTransportFactory transportFactory)
        {
            TerminalSessionService = sessionService;
            input = inputAdapter;
            selection = selectionService;
            scroll = scrollService;
            processors = processorFactory;
            transports = transportFactory;
            Focusable = true;
            ClipToBounds = true;
            renderer.Invalidated += () => Dispatcher.UIThread.Post(InvalidateVisual);
            sessionService.ScreenUpdated += () =>
            {
                Presenter.ScrollOffset = 0;
                renderer.Invalidate();
            };
            renderer.SetFont(FontFamilyName, TerminalFontSize);
        }

        public ITerminalSessionService TerminalSessionService { get; }

        public TerminalPresenter Presenter { get; } = new();

        public int Columns { get; set; } = 80;

        public int Rows { get; set; } = 24;

        public int ScrollbackLimit { get; set; } = 1000;

        public TerminalShortcutConfiguration ShortcutConfiguration { get; set; } = new([], [], [], []);

        public Color DefaultBackground
        {
            get => background;
            set { background = value; InvalidateVisual(); }
        }

        public Color DefaultForeground
        {
            get => foreground;
            set { foreground = value; InvalidateVisual(); }
        }

        public string FontFamilyName
        {
            get => GetValue(FontFamilyNameProperty);
            set => SetValue(FontFamilyNameProperty, value);
        }

        public double TerminalFontSize
        {
            get => GetValue(TerminalFontSizeProperty);
            set => SetValue(TerminalFontSizeProperty, value);
        }

        public bool HasSelection => Presenter.HasSelection;

        public async Task StartSessionAsync(ITerminalTransportOptions options)
        {
            screen = new TerminalScreen(Columns, Rows, ScrollbackLimit);
            await TerminalSessionService.StartAsync(transports.Create(options), options, screen, processors.Create(screen));
            FitToBounds();
        }

        /// <summary>Stops the session and whatever runs behind its transport.</summary>
        public void StopPty() => _ = TerminalSessionService.StopAsync();

        public Task CopySelectionAsync() => screen is null
            ? Task.CompletedTask
            : selection.CopySelectionAsync(this, TerminalSessionService, screen, renderer);

        public Task PasteAsync() => selection.PasteAsync(this, TerminalSessionService.SendInput);

        public void SelectAll()
        {
            if (screen is null)
                return;
            Presenter.Anchor = (0, 0);
            Presenter.Focus = (screen.LineCount - 1, screen.Columns);
            renderer.Invalidate();
        }

        public TerminalHistoryStatus GetHistoryBufferInfo(out TerminalHistoryBuffer? buffer)
        {
            buffer = screen is null ? null : new TerminalHistoryBuffer(new TerminalLineRange(0, screen.LineCount));
            return buffer is null ? TerminalHistoryStatus.NoSession : TerminalHistoryStatus.Success;
        }

        public TerminalHistoryStatus CaptureHistory(ref TerminalHistoryCaptureRequest request, ref TerminalHistorySnapshot? snapshot)
        {
            if (screen is null)
                return TerminalHistoryStatus.NoSession;
            var asked = request;
            snapshot = TerminalSessionService is TerminalSessionService session
                ? session.Read(current => current!.Capture(asked))
                : screen.Capture(asked);
            return TerminalHistoryStatus.Success;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == FontFamilyNameProperty || change.Property == TerminalFontSizeProperty)
            {
                renderer.SetFont(FontFamilyName, TerminalFontSize);
                FitToBounds();
            }
            else if (change.Property == BoundsProperty)
            {
                FitToBounds();
            }
        }

        public override void Render(DrawingContext context)
        {
            if (screen is null)
            {
                context.FillRectangle(new SolidColorBrush(background), new Rect(Bounds.Size));
                return;
            }
            if (TerminalSessionService is TerminalSessionService session)
                session.Read(current => { renderer.Render(context, Bounds.Size, current!, Presenter, background, foreground, IsFocused); return 0; });
            else
                renderer.Render(context, Bounds.Size, screen, Presenter, background, foreground, IsFocused);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled)
                return;
            if (ShortcutConfiguration.Paste.Any(gesture => gesture.Matches(e)))
                _ = PasteAsync();
            else if (ShortcutConfiguration.Copy.Any(gesture => gesture.Matches(e)))
                _ = CopySelectionAsync();
            else if (ShortcutConfiguration.SelectAll.Any(gesture => gesture.Matches(e)))
                SelectAll();
            else if (input.Translate(e.Key, e.KeyModifiers) is { } sequence)
                TerminalSessionService.SendInput(sequence);
            else
                return;
            e.Handled = true;
        }

        protected override void OnTextInput(TextInputEventArgs e)
        {
            base.OnTextInput(e);
            if (!e.Handled && !string.IsNullOrEmpty(e.Text))
            {
                TerminalSessionService.SendInput(e.Text);
                e.Handled = true;
            }
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            Focus();
            if (screen is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;
            selection.ClearSelection(screen, renderer, Presenter);
            Presenter.Anchor = Presenter.Focus = CellAt(e.GetPosition(this));
            selecting = true;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (!selecting || screen is null)
                return;
            Presenter.Focus = CellAt(e.GetPosition(this));
            renderer.Invalidate();
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            selecting = false;
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (screen is null)
                return;
            scroll.Scroll(Presenter, screen, (int)Math.Round(e.Delta.Y * 3));
            renderer.Invalidate();
            e.Handled = true;
        }

        protected override void OnGotFocus(FocusChangedEventArgs e)
        {
            base.OnGotFocus(e);
            InvalidateVisual();
        }

        protected override void OnLostFocus(FocusChangedEventArgs e)
        {
            base.OnLostFocus(e);
            InvalidateVisual();
        }

        private (int Line, int Column) CellAt(Point point)
        {
            var cell = renderer.CellSize;
            int row = Math.Clamp((int)(point.Y / cell.Height), 0, screen!.Rows - 1);
            int column = Math.Clamp((int)Math.Round(point.X / cell.Width), 0, screen.Columns);
            return (screen.ScreenStart - Presenter.ScrollOffset + row, column);
        }

        /// <summary>Sizes the grid to the control and tells the session, and so the far side.</summary>
        private void FitToBounds()
        {
            var cell = renderer.CellSize;
            if (screen is null || Bounds.Width < cell.Width || Bounds.Height < cell.Height)
                return;
            int columns = Math.Max(1, (int)(Bounds.Width / cell.Width));
            int rows = Math.Max(1, (int)(Bounds.Height / cell.Height));
            if (columns == Columns && rows == Rows && columns == screen.Columns && rows == screen.Rows)
                return;
            Columns = columns;
            Rows = rows;
            TerminalSessionService.Resize(new TerminalSessionDimensions(columns, rows, (int)Bounds.Width, (int)Bounds.Height));
        }
    }
}
