/*
 * Keyboard event command carrying a kind and a Windows key code; the native code, character and
 * modifiers default to zero, and it is named "chromium.key".
 */
using System;

namespace Taldenix.Chromium.Contracts;

public sealed record KeyBrowser(
    Guid BrowserId,
    string Kind,
    int WindowsKeyCode,
    int NativeKeyCode = 0,
    int Character = 0,
    int Modifiers = 0) : BrowserCommand(BrowserId)
{
    public override string Operation => "chromium.key";
}
