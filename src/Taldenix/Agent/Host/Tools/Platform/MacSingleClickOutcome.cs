using System.Runtime.Versioning;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Tools.Platform;

/// <summary>
/// Result from one bounded macOS desktop left click.
/// </summary>
/// <param name="Window">Window receiving the click.</param>
/// <param name="InputState">Input state after route execution.</param>
/// <param name="Routes">Every route attempt in evidence order.</param>
/// <param name="Label">Post-click semantic label comparison.</param>
/// <param name="Foreground">Foreground observation after the complete route sequence.</param>
/// <param name="Code">Stable failure/status code.</param>
/// <param name="Message">Concise result message.</param>
[SupportedOSPlatform("macos")]
internal sealed record MacSingleClickOutcome(
    MacWindowCapture.Window Window,
    DesktopInputState InputState,
    IReadOnlyList<DesktopRouteAttempt> Routes,
    DesktopLabelComparison Label,
    DesktopForegroundObservation Foreground,
    string Code,
    string Message);
