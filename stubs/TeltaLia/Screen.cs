// Stand-in for the TeltaLia terminal library (no registry serves it): the cell grid with its
// scrollback, written from the calls Taldenix's TerminalView makes. Text only; colours and
// attributes of the stream are parsed and dropped.
using System.Text;

namespace TeltaLia.Terminal
{
    public enum TerminalHistoryStatus
    {
        Success,
        NoSession,
        Empty,
    }

    /// <summary>A run of lines in the buffer, scrollback and screen together.</summary>
    public readonly record struct TerminalLineRange(int Start, int Count);

    public sealed record TerminalHistoryBuffer(TerminalLineRange AvailableRange);

    /// <summary>How many of the last lines to capture, and the most characters to return.</summary>
    public record struct TerminalHistoryCaptureRequest(int LineCount, int MaxCharacters);

    public sealed record TerminalHistoryRow(string Text, bool WrapsToNext);

    public sealed record TerminalHistorySnapshot(TerminalHistoryRow[] Rows);
}

namespace TeltaLia.Terminal.Services
{
    /// <summary>
    /// The terminal's text: scrollback lines followed by the visible rows, a cursor on the visible
    /// rows, and the operations the VT stream asks for. Not thread-safe; the session serialises.
    /// </summary>
    public sealed class TerminalScreen
    {
        internal sealed class Line(int columns)
        {
            public string?[] Cells = new string?[columns];
            public bool WrapsToNext;

            public string Text => string.Concat(Cells.Select(cell => cell ?? " ")).TrimEnd();
        }

        private readonly List<Line> lines = [];
        private bool pendingWrap;

        public TerminalScreen(int columns, int rows, int scrollbackLimit)
        {
            Columns = Math.Max(1, columns);
            Rows = Math.Max(1, rows);
            ScrollbackLimit = Math.Max(0, scrollbackLimit);
            for (int row = 0; row < Rows; row++)
                lines.Add(new Line(Columns));
        }

        public int Columns { get; private set; }
        public int Rows { get; private set; }
        public int ScrollbackLimit { get; }
        public int CursorColumn { get; private set; }
        public int CursorRow { get; private set; }

        /// <summary>All lines, scrollback first; the last <see cref="Rows"/> are the screen.</summary>
        public int LineCount => lines.Count;

        /// <summary>Index in the whole buffer of the first visible row.</summary>
        public int ScreenStart => lines.Count - Rows;

        internal Line this[int index] => lines[index];

        public string LineText(int index) => lines[index].Text;

        public bool LineWraps(int index) => lines[index].WrapsToNext;

        public string? Cell(int index, int column) => column < lines[index].Cells.Length ? lines[index].Cells[column] : null;

        public void Print(string grapheme)
        {
            if (pendingWrap)
            {
                lines[ScreenStart + CursorRow].WrapsToNext = true;
                CursorColumn = 0;
                LineFeed();
                pendingWrap = false;
            }
            lines[ScreenStart + CursorRow].Cells[CursorColumn] = grapheme;
            if (CursorColumn == Columns - 1)
                pendingWrap = true;
            else
                CursorColumn++;
        }

        public void CarriageReturn()
        {
            CursorColumn = 0;
            pendingWrap = false;
        }

        public void LineFeed()
        {
            pendingWrap = false;
            if (CursorRow < Rows - 1)
            {
                CursorRow++;
                return;
            }
            lines.Add(new Line(Columns));
            // Lines past the scrollback limit above the screen are dropped, oldest first.
            int excess = lines.Count - Rows - ScrollbackLimit;
            if (excess > 0)
                lines.RemoveRange(0, excess);
        }

        public void Backspace()
        {
            pendingWrap = false;
            if (CursorColumn > 0)
                CursorColumn--;
        }

        public void Tab() => MoveTo(CursorRow, Math.Min(Columns - 1, (CursorColumn / 8 + 1) * 8));

        public void MoveTo(int row, int column)
        {
            pendingWrap = false;
            CursorRow = Math.Clamp(row, 0, Rows - 1);
            CursorColumn = Math.Clamp(column, 0, Columns - 1);
        }

        public void MoveBy(int rows, int columns) => MoveTo(CursorRow + rows, CursorColumn + columns);

        /// <summary>ED: 0 from the cursor to the end, 1 from the start to the cursor, 2 and 3 all (3 with scrollback).</summary>
        public void EraseDisplay(int mode)
        {
            int cursor = ScreenStart + CursorRow;
            if (mode == 3)
            {
                lines.RemoveRange(0, ScreenStart);
                cursor = CursorRow;
            }
            for (int index = ScreenStart; index < lines.Count; index++)
            {
                if (mode == 0 && index > cursor || mode == 1 && index < cursor || mode >= 2)
                    Clear(lines[index], 0, Columns);
            }
            if (mode is 0 or 1)
                EraseLine(mode);
        }

        /// <summary>EL: 0 from the cursor to the end of the line, 1 from its start to the cursor, 2 all.</summary>
        public void EraseLine(int mode)
        {
            var line = lines[ScreenStart + CursorRow];
            switch (mode)
            {
                case 0: Clear(line, CursorColumn, Columns); break;
                case 1: Clear(line, 0, CursorColumn + 1); break;
                default: Clear(line, 0, Columns); break;
            }
        }

        public void Reset()
        {
            lines.Clear();
            for (int row = 0; row < Rows; row++)
                lines.Add(new Line(Columns));
            MoveTo(0, 0);
        }

        /// <summary>Keeps the text, cutting or padding each line, and keeps the cursor on the screen.</summary>
        public void Resize(int columns, int rows)
        {
            columns = Math.Max(1, columns);
            rows = Math.Max(1, rows);
            if (columns != Columns)
            {
                foreach (var line in lines)
                    Array.Resize(ref line.Cells, columns);
                Columns = columns;
            }
            int cursor = ScreenStart + CursorRow;
            while (lines.Count < rows)
                lines.Add(new Line(Columns));
            Rows = rows;
            MoveTo(cursor - ScreenStart, CursorColumn);
        }

        /// <summary>The last lines of the buffer, up to the character cap.</summary>
        public TerminalHistorySnapshot Capture(TerminalHistoryCaptureRequest request)
        {
            int first = Math.Max(0, lines.Count - request.LineCount);
            var rows = new List<TerminalHistoryRow>();
            int characters = 0;
            for (int index = first; index < lines.Count && characters < request.MaxCharacters; index++)
            {
                string text = lines[index].Text;
                if (characters + text.Length > request.MaxCharacters)
                    text = text[..(request.MaxCharacters - characters)];
                characters += text.Length;
                rows.Add(new TerminalHistoryRow(text, lines[index].WrapsToNext));
            }
            // Blank rows below the last written one are not part of the history.
            while (rows.Count > 0 && rows[^1].Text.Length == 0)
                rows.RemoveAt(rows.Count - 1);
            return new TerminalHistorySnapshot([.. rows]);
        }

        private static void Clear(Line line, int from, int to)
        {
            for (int column = from; column < Math.Min(to, line.Cells.Length); column++)
                line.Cells[column] = null;
            line.WrapsToNext = false;
        }
    }

    public sealed record BasicVtProcessorOptions;

    public interface IVtProcessor
    {
        /// <summary>Feeds bytes of the stream; a sequence split across calls is carried over.</summary>
        void Process(ReadOnlySpan<byte> data);
    }

    public interface IVtProcessorFactory
    {
        IVtProcessor Create(TerminalScreen screen);
    }

    public sealed class DefaultVtProcessorFactory(BasicVtProcessorOptions options) : IVtProcessorFactory
    {
        public BasicVtProcessorOptions Options { get; } = options;

        public IVtProcessor Create(TerminalScreen screen) => new BasicVtProcessor(screen);
    }

    /// <summary>
    /// The VT/ANSI stream as far as text placement goes: C0 controls, cursor movement (CUU, CUD,
    /// CUF, CUB, CNL, CPL, CHA, CUP, HVP, VPA), ED and EL, RIS. SGR, modes and OSC strings are read
    /// and ignored.
    /// </summary>
    internal sealed class BasicVtProcessor(TerminalScreen screen) : IVtProcessor
    {
        private enum State { Ground, Escape, Csi, Osc, OscEscape }

        private readonly Decoder decoder = Encoding.UTF8.GetDecoder();
        private readonly StringBuilder parameters = new();
        private State state;
        private char highSurrogate;

        public void Process(ReadOnlySpan<byte> data)
        {
            var chars = new char[Encoding.UTF8.GetMaxCharCount(data.Length)];
            int count = decoder.GetChars(data, chars, flush: false);
            for (int index = 0; index < count; index++)
                Step(chars[index]);
        }

        private void Step(char c)
        {
            switch (state)
            {
                case State.Ground:
                    Ground(c);
                    break;
                case State.Escape:
                    state = c switch { '[' => State.Csi, ']' => State.Osc, _ => State.Ground };
                    parameters.Clear();
                    if (c == 'c')
                        screen.Reset();
                    break;
                case State.Csi:
                    if (c is >= '@' and <= '~')
                    {
                        Csi(c, parameters.ToString());
                        state = State.Ground;
                    }
                    else
                    {
                        parameters.Append(c);
                    }
                    break;
                case State.Osc:
                    state = c switch { '\a' => State.Ground, '\u001b' => State.OscEscape, _ => State.Osc };
                    break;
                case State.OscEscape:
                    state = State.Ground;
                    break;
            }
        }

        private void Ground(char c)
        {
            switch (c)
            {
                case '\u001b': state = State.Escape; return;
                case '\r': screen.CarriageReturn(); return;
                case '\n' or '\v' or '\f': screen.LineFeed(); return;
                case '\b': screen.Backspace(); return;
                case '\t': screen.Tab(); return;
                case < ' ' or '\u007f': return;
            }
            if (char.IsHighSurrogate(c))
            {
                highSurrogate = c;
                return;
            }
            if (char.IsLowSurrogate(c))
            {
                if (highSurrogate != default)
                    screen.Print(new string([highSurrogate, c]));
                highSurrogate = default;
                return;
            }
            screen.Print(c.ToString());
        }

        private void Csi(char final, string text)
        {
            // Private markers such as '?' only change modes, which this processor ignores.
            if (text.StartsWith('?') || text.StartsWith('>'))
                return;
            var values = text.Split(';').Select(part => int.TryParse(part, out var value) ? value : 0).ToArray();
            int First(int fallback) => values.Length > 0 && values[0] > 0 ? values[0] : fallback;
            int Second(int fallback) => values.Length > 1 && values[1] > 0 ? values[1] : fallback;
            switch (final)
            {
                case 'A': screen.MoveBy(-First(1), 0); break;
                case 'B': screen.MoveBy(First(1), 0); break;
                case 'C': screen.MoveBy(0, First(1)); break;
                case 'D': screen.MoveBy(0, -First(1)); break;
                case 'E': screen.MoveTo(screen.CursorRow + First(1), 0); break;
                case 'F': screen.MoveTo(screen.CursorRow - First(1), 0); break;
                case 'G': screen.MoveTo(screen.CursorRow, First(1) - 1); break;
                case 'd': screen.MoveTo(First(1) - 1, screen.CursorColumn); break;
                case 'H' or 'f': screen.MoveTo(First(1) - 1, Second(1) - 1); break;
                case 'J': screen.EraseDisplay(values.Length > 0 ? values[0] : 0); break;
                case 'K': screen.EraseLine(values.Length > 0 ? values[0] : 0); break;
            }
        }
    }

    /// <summary>One running session: the transport, the screen its output lands on, and input back.</summary>
    public interface ITerminalSessionService
    {
        TerminalScreen? Screen { get; }

        bool IsRunning { get; }

        /// <summary>Raised after output has changed the screen; may come from any thread.</summary>
        event Action? ScreenUpdated;

        Task StartAsync(ITerminalTransport transport, ITerminalTransportOptions options, TerminalScreen screen, IVtProcessor processor, CancellationToken cancellationToken = default);

        void SendInput(string text);

        void Resize(TerminalSessionDimensions dimensions);

        Task StopAsync();
    }

    public sealed class TerminalSessionService : ITerminalSessionService, IDisposable
    {
        private readonly Lock gate = new();
        private ITerminalTransport? transport;
        private IVtProcessor? processor;

        public TerminalScreen? Screen { get; private set; }

        public bool IsRunning => transport?.IsRunning == true;

        public event Action? ScreenUpdated;

        public async Task StartAsync(ITerminalTransport transport, ITerminalTransportOptions options, TerminalScreen screen, IVtProcessor processor, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(transport);
            lock (gate)
            {
                Screen = screen;
                this.processor = processor;
                this.transport = transport;
            }
            transport.DataReceived += Received;
            await transport.StartAsync(options, cancellationToken).ConfigureAwait(false);
        }

        public void SendInput(string text)
        {
            if (transport is { IsRunning: true } running && !string.IsNullOrEmpty(text))
                running.SendInput(Encoding.UTF8.GetBytes(text));
        }

        public void Resize(TerminalSessionDimensions dimensions)
        {
            lock (gate)
                Screen?.Resize(dimensions.Columns, dimensions.Rows);
            transport?.Resize(dimensions);
            ScreenUpdated?.Invoke();
        }

        public async Task StopAsync()
        {
            if (transport is { } stopping)
            {
                stopping.DataReceived -= Received;
                await stopping.StopAsync().ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            if (transport is { } closing)
            {
                closing.DataReceived -= Received;
                closing.Dispose();
            }
            transport = null;
        }

        /// <summary>Runs <paramref name="read"/> on the screen while no output is being applied.</summary>
        public T Read<T>(Func<TerminalScreen?, T> read)
        {
            lock (gate)
                return read(Screen);
        }

        private void Received(byte[] data, int count)
        {
            lock (gate)
                processor?.Process(data.AsSpan(0, count));
            ScreenUpdated?.Invoke();
        }
    }
}
