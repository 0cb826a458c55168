using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Passes readiness startup data into initialization.</summary>
internal sealed record CoreProviderInitialization(
    PluginHostedGeneration Generation, CoreReadinessContext Context,
    CoreInitializationBudget? Budget = null);
