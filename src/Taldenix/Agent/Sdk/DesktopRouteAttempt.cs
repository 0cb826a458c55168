namespace Taldenix.Agent.Sdk;

/// <summary>
/// One observable stage of a desktop input route. Routes are deliberately data
/// rather than hard-coded methods so callers can return partial success (for
/// example, window pixels but no input) instead of collapsing the whole probe
/// into one vague failure.
/// </summary>
public sealed record DesktopRouteAttempt(
    string Route,
    DesktopInputState InputState,
    string Code,
    string Message);
