/*
 * Reports a sandbox provider's availability, supported levels and network-isolation support.
 */
namespace Taldenix.Agent.Sdk;

public sealed record SandboxCapabilities(
    string Provider,
    bool IsAvailable,
    IReadOnlySet<CommandSandboxLevel> SupportedLevels,
    bool SupportsNetworkIsolation,
    string? UnavailableReason = null);
