/*
 * Records describing a plugin install request by package path and the resulting receipt.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

public sealed record PluginInstallRequest(string PackagePath);

public sealed record PluginInstallReceipt(
    Guid Id,
    PluginInstallState State,
    string PluginId,
    string Version,
    string Message);
