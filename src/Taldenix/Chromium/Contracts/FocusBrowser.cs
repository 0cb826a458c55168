/*
 * Command that sets a browser's focus on or off, under the operation name "chromium.focus".
 */
using System;

namespace Taldenix.Chromium.Contracts;

public sealed record FocusBrowser(
    Guid BrowserId,
    bool Focused) : BrowserCommand(BrowserId)
{
    public override string Operation => "chromium.focus";
}
