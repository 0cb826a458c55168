/*
 * Mouse event command at an X, Y position, named "chromium.mouse"; when omitted, the button is
 * "left", with one click, no modifiers and zero deltas.
 */
using System;

namespace Taldenix.Chromium.Contracts;

public sealed record MouseBrowser(
    Guid BrowserId,
    string Kind,
    double X,
    double Y,
    string Button = "left",
    int Clicks = 1,
    int Modifiers = 0,
    double DeltaX = 0,
    double DeltaY = 0) : BrowserCommand(BrowserId)
{
    public override string Operation => "chromium.mouse";
}
