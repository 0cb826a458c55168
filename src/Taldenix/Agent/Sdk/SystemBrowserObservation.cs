/*
 * Reports one browser observation: its outcome, the page structure as JSON text and any desktop
 * windows.
 */
namespace Taldenix.Agent.Sdk;

public sealed record SystemBrowserObservation(
    bool Succeeded,
    string Message,
    string BrowserName,
    string PageStructureJson,
    IReadOnlyList<DesktopWindow>? Windows);
