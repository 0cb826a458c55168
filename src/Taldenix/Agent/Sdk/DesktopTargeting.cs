namespace Taldenix.Agent.Sdk;

/// <summary>A native application discovered by an Agent SDK driver.</summary>
public sealed record DesktopApplication(string Id, string Name);

/// <summary>A semantic action over an application or specific top-level platform window.</summary>
public sealed record DesktopAction(
    string ApplicationId,
    string Action,
    string? WindowId,
    double? X,
    double? Y,
    string? Text,
    string? Key,
    double? Delta,
    string? Button,
    int? ClickCount,
    string? ExpectedLabel);
