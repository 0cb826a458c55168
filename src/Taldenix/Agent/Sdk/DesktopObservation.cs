using System.Collections.Generic;

namespace Taldenix.Agent.Sdk;

/// <summary>Metadata-only desktop observation. No pixels, labels, or values.</summary>
public sealed record DesktopObservation(
    DesktopApplication? Application, string? WindowId, DesktopInputState InputState,
    IReadOnlyList<DesktopRouteAttempt> Routes, DesktopLabelComparison Label,
    DesktopForegroundObservation Foreground, IReadOnlyList<DesktopCaptureObservation> Captures,
    IReadOnlyList<DesktopWindow> Windows, string? AccessibilityTreeJson, string Code, string? Message);
