using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Text.Json;

using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Integration;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Plugins.UI;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Host.Core.Security;
using Taldenix.Agent.Host.Core.Security.Protocol;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Hosting;
using Taldenix.Agent.Host.Hosting.Agent;
using Taldenix.Agent.Host.Hosting.Hosting;
using Taldenix.Agent.Host.Hosting.Persistence;
using Taldenix.Agent.Host.Shell;
using Taldenix.Agent.Host.ViewModels;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Hosting;

using Microsoft.Extensions.DependencyInjection;

using Avalonia.Threading;

using HostModels = Taldenix.Agent.Host.Core.Inference.Inference;
using IntegrationModels = Taldenix.Agent.Host.Core.Inference.Integration;
using SdkConversation = Taldenix.Agent.Sdk.Conversation;
using SdkHosting = Taldenix.Agent.Sdk.Hosting;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Startup recovery levels, each more restrictive than the one before it.
/// </summary>
public enum PluginStartupRecoveryLevel
{
    /// <summary>
    /// Normal startup.
    /// </summary>
    Normal,
    /// <summary>
    /// Suspect plugins are skipped.
    /// </summary>
    SuspectSkips,
    /// <summary>
    /// Only the last successful set is loaded.
    /// </summary>
    LastSuccessfulSet,
    /// <summary>
    /// Only the core is loaded.
    /// </summary>
    CoreOnly,
}
