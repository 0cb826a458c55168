/*
 * Command carrying a text string for one browser, under the operation name "chromium.text".
 */
using System;

namespace Taldenix.Chromium.Contracts;

public sealed record TextBrowser(
    Guid BrowserId,
    string Text) : BrowserCommand(BrowserId)
{
    public override string Operation => "chromium.text";
}
