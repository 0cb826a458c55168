/*
 * Renders TerminalView in a headless window, with Ctrl+Shift+C, V and A as its key gestures. Two
 * tests write byte streams to the screen, select all, and catch the copied text with a window
 * handler on TextCopy.RequestedEvent. The third types text and presses keys, then records the
 * bytes that InputReceived sends out.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Terminal;
using Xunit;

namespace Taldenix.Tests.Shell;

public sealed class TerminalViewTests
{
    /// <summary>
    /// All three gestures use Ctrl+Shift, which leaves plain Ctrl+C free to reach the terminal as
    /// input in the last test.
    /// </summary>
    private static readonly TerminalKeys Keys = new(new KeyGesture(Key.C, KeyModifiers.Control | KeyModifiers.Shift),
        new KeyGesture(Key.V, KeyModifiers.Control | KeyModifiers.Shift), new KeyGesture(Key.A, KeyModifiers.Control | KeyModifiers.Shift));

    [Fact]
    public Task Output_lands_on_the_screen_and_select_all_copies_the_whole_buffer() => UiSession.Run(() =>
    {
        using var view = new TerminalView(Keys);
        var window = new Window { Content = view, Width = 640, Height = 400 };
        string? copied = null;
        // The shell's clipboard service, once another test has made one, handles the request first as a class handler.
        window.AddHandler(TextCopy.RequestedEvent, (_, e) => { copied = e.Text; e.Handled = true; }, handledEventsToo: true);
        window.Show();
        // A cursor move and an erase in the stream overwrite what the first line said.
        view.Write("first line\r\n"u8);
        // "second" fills row 2. ESC[1;1H moves to row 1, column 1, where "first" overwrites "first
        // line", and ESC[K erases the rest of that row. CR LF moves to row 2, ESC[2B moves down
        // two rows to row 4, and "third" is written there.
        view.Write("second\u001b[1;1Hfirst\u001b[K\r\n\u001b[2Bthird"u8);
        Dispatcher.UIThread.RunJobs();

        view.SelectAll();
        Assert.True(view.CanCopy);
        view.Copy();

        // Row 3 is empty because the cursor skipped over it. Rows are joined with \n, and the
        // blank rows after "third" are not part of the copy.
        Assert.Equal("first\nsecond\n\nthird", copied);
        window.Close();
    });

    [Fact]
    public Task A_right_click_after_select_all_still_copies_the_whole_buffer() => UiSession.Run(() =>
    {
        using var view = new TerminalView(Keys);
        var window = new Window { Content = view, Width = 640, Height = 400 };
        string? copied = null;
        window.AddHandler(TextCopy.RequestedEvent, (_, e) => { copied = e.Text; e.Handled = true; }, handledEventsToo: true);
        window.Show();
        view.Write("first\r\nsecond"u8);
        Dispatcher.UIThread.RunJobs();

        view.SelectAll();
        // The right button opens the menu that holds Copy.
        window.MouseDown(new Avalonia.Point(20, 20), MouseButton.Right);
        window.MouseUp(new Avalonia.Point(20, 20), MouseButton.Right);
        // Copy still returns both lines, so the right click must not have replaced the select-all
        // with a selection of its own.
        view.Copy();

        Assert.Equal("first\nsecond", copied);
        window.Close();
    });

    [Fact]
    public Task Keys_and_typed_text_go_out_as_terminal_input() => UiSession.Run(() =>
    {
        using var view = new TerminalView(Keys);
        var window = new Window { Content = view, Width = 640, Height = 400 };
        var sent = new List<string>();
        view.InputReceived += (_, bytes) => sent.Add(System.Text.Encoding.UTF8.GetString(bytes.Span));
        window.Show();
        // The screen takes focus so that keyboard input on the window reaches the view.
        view.FocusScreen();
        Dispatcher.UIThread.RunJobs();

        window.KeyTextInput("ls");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        window.KeyPress(Key.C, RawInputModifiers.Control, PhysicalKey.C, null);
        window.KeyPress(Key.Up, RawInputModifiers.None, PhysicalKey.ArrowUp, null);

        // Typed text goes out as its UTF-8 bytes, Enter as a carriage return, Ctrl+C as the
        // control byte 0x03, and the Up arrow as the cursor sequence ESC [ A.
        Assert.Equal(["ls", "\r", "\u0003", "\u001b[A"], sent);
        window.Close();
    });
}
