// Stand-in for Xilium.CefGlue, the binding of the Chromium Embedded Framework (a renderer that no
// registry serves here): the settings, value types and enums the Chromium service uses.
namespace Xilium.CefGlue;

public enum CefThreadId { UI, FileBackground, IO }
public enum CefLogSeverity { Default, Verbose, Info, Warning, Error, Fatal, Disable = 99 }
public enum CefJsonParserOptions { Default = 0, AllowTrailingCommas = 1 }
public enum CefPaintElementType { View, Popup }
public enum CefMouseButtonType { Left, Middle, Right }
public enum CefKeyEventType { RawKeyDown, KeyDown, KeyUp, Char }
public enum CefTerminationStatus { AbnormalTermination, ProcessWasKilled, ProcessCrashed, OutOfMemory }
public enum CefErrorCode { None = 0, Failed = -2, Aborted = -3, NameNotResolved = -105 }

[Flags]
public enum CefEventFlags : uint
{
    None = 0, CapsLockOn = 1, ShiftDown = 2, ControlDown = 4, AltDown = 8,
    LeftMouseButton = 16, MiddleMouseButton = 32, RightMouseButton = 64, CommandDown = 128,
}

public enum CefCursorType
{
    Pointer, Cross, Hand, IBeam, Wait, Help, EastResize, NorthResize, NorthEastResize, NorthWestResize,
    SouthResize, SouthEastResize, SouthWestResize, WestResize, NorthSouthResize, EastWestResize,
    NorthEastSouthWestResize, NorthWestSouthEastResize, ColumnResize, RowResize, MiddlePanning,
    EastPanning, NorthPanning, NorthEastPanning, NorthWestPanning, SouthPanning, SouthEastPanning,
    SouthWestPanning, WestPanning, Move, VerticalText, Cell, ContextMenu, Alias, Progress, NoDrop, Copy,
    None, NotAllowed, ZoomIn, ZoomOut, Grab, Grabbing, MiddlePanningVertical, MiddlePanningHorizontal,
    Custom, DndNone, DndMove, DndCopy, DndLink,
}

public struct CefRectangle(int x, int y, int width, int height)
{
    public int X { get; set; } = x;
    public int Y { get; set; } = y;
    public int Width { get; set; } = width;
    public int Height { get; set; } = height;
}

public struct CefRange(int from, int to)
{
    public int From { get; set; } = from;
    public int To { get; set; } = to;
}

public struct CefMouseEvent(int x, int y, CefEventFlags modifiers)
{
    public int X { get; set; } = x;
    public int Y { get; set; } = y;
    public CefEventFlags Modifiers { get; set; } = modifiers;
}

public sealed class CefKeyEvent
{
    public CefKeyEventType EventType { get; set; }
    public CefEventFlags Modifiers { get; set; }
    public int WindowsKeyCode { get; set; }
    public int NativeKeyCode { get; set; }
    public char Character { get; set; }
    public char UnmodifiedCharacter { get; set; }
}

public sealed class CefScreenInfo
{
    public float DeviceScaleFactor { get; set; } = 1;
}

public sealed class CefCursorInfo;

public sealed class CefAcceleratedPaintInfo;

public sealed class CefMainArgs(string[] args)
{
    public string[] Args { get; } = args;
}

public sealed class CefSettings
{
    public bool WindowlessRenderingEnabled { get; set; }
    public bool NoSandbox { get; set; }
    public bool MultiThreadedMessageLoop { get; set; }
    public string? RootCachePath { get; set; }
    public int RemoteDebuggingPort { get; set; }
    public string? LogFile { get; set; }
    public CefLogSeverity LogSeverity { get; set; }
    public string? KeychainServiceName { get; set; }
    public string? KeychainAccountName { get; set; }
    public string? FrameworkDirPath { get; set; }
    public string? MainBundlePath { get; set; }
    public string? BrowserSubprocessPath { get; set; }
    public string? ResourcesDirPath { get; set; }
    public string? LocalesDirPath { get; set; }
}

public sealed class CefRequestContextSettings
{
    public string? CachePath { get; set; }
    public bool PersistSessionCookies { get; set; }
}

public sealed class CefBrowserSettings
{
    public int WindowlessFrameRate { get; set; }
}

public sealed class CefWindowInfo
{
    private CefWindowInfo() { }

    public bool Windowless { get; private set; }

    public static CefWindowInfo Create() => new();

    /// <summary>
    /// This stub only sets Windowless and ignores both the parent handle and the transparency flag,
    /// whereas CefGlue's SetAsWindowless also records the parent window and whether painting is
    /// transparent.
    /// </summary>
    public void SetAsWindowless(IntPtr parentHandle, bool transparent) => Windowless = true;
}

/// <summary>The command line of a browser process, before the engine reads its switches.</summary>
public sealed class CefCommandLine
{
    private readonly Dictionary<string, string?> switches = new(StringComparer.Ordinal);

    public void AppendSwitch(string name) => switches[name] = null;

    public void AppendSwitch(string name, string value) => switches[name] = value;

    public bool HasSwitch(string name) => switches.ContainsKey(name);
}

/// <summary>A parsed JSON value, as CefRuntime.ParseJson returns it.</summary>
public sealed class CefValue : IDisposable
{
    internal CefValue(string json) => Json = json;

    internal string Json { get; }

    public CefDictionaryValue? GetDictionary()
    {
        using var document = System.Text.Json.JsonDocument.Parse(Json);
        return document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
            ? new CefDictionaryValue(Json)
            : null;
    }

    /// <summary>
    /// Dispose does nothing in this stub, whereas CefGlue's Dispose releases the native CEF
    /// reference that the value holds.
    /// </summary>
    public void Dispose() { }
}

public sealed class CefDictionaryValue : IDisposable
{
    internal CefDictionaryValue(string json) => Json = json;

    internal string Json { get; }

    public void Dispose() { }
}

public class CefRequest;

public class CefResourceRequestHandler;

public class CefAccessibilityHandler;
