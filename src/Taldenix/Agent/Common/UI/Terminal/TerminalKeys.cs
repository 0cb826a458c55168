using Avalonia.Input;
using Avalonia.Input.Platform;

namespace Taldenix.Agent.Common.UI.Terminal;

/// <summary>Platform-dependent terminal gestures, supplied by the host so tests need no platform.</summary>
public sealed record TerminalKeys(KeyGesture Copy, KeyGesture Paste, KeyGesture SelectAll);
