/*
 * Reports which process I/O modes and stop controls are supported, plus sandbox capabilities.
 */
namespace Taldenix.Agent.Sdk;

public sealed record ProcessCapabilities(
    IReadOnlySet<ProcessIoMode> SupportedIoModes,
    bool SupportsGracefulStop,
    bool SupportsForceStop,
    bool SupportsDescendantTreeControl,
    SandboxCapabilities Sandbox,
    string? UnavailableReason = null);
