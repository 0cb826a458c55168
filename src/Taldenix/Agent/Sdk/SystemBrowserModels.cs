/*
 * Declares two immutable positional records: one for browser readiness and capture state, one for
 * an action with optional coordinates, text and key.
 */
namespace Taldenix.Agent.Sdk;

public sealed record SystemBrowserReadiness(bool Available, string BrowserName, string? Message, bool CaptureGranted,
    string? CardTitle, string? CardBody);

public sealed record SystemBrowserAction(string Action, string? Address, string? WindowId, double? X, double? Y,
    string? Text, string? Key, double? Delta);
