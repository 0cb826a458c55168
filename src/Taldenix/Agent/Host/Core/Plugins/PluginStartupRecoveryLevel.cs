/*
 * Declares four plugin startup recovery levels, numbered 0 for Normal through 3 for CoreOnly in
 * declaration order.
 */
using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Text.Json;

using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Host.Core.Security;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Hosting;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

using Microsoft.Extensions.DependencyInjection;

using Avalonia.Threading;


namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Any code that compares levels numerically relies on this order, so reordering members changes
/// those comparisons.
/// </summary>
public enum PluginStartupRecoveryLevel
{
    Normal,
    SuspectSkips,
    LastSuccessfulSet,
    CoreOnly,
}
