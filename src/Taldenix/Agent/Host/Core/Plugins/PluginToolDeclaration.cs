using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
///     Host-owned projection of one plugin's SDK tool declaration.
/// </summary>
public sealed record PluginToolDeclaration(
    string                    Id,
    string                    Description,
    JsonElement               InputSchema,
    JsonElement?              OutputSchema,
    ToolEffect                Effect,
    bool                      RequiresSequentialExecution,
    PrimaryInputDeclaration? PrimaryInput = null
);
