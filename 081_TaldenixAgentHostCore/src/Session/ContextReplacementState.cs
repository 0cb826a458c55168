using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Plugins.UI;
using Taldenix.Persist;
using Taldenix.Agent.Host.Hosting.Agent;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Workspaces;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Threading;
using static Taldenix.Agent.Sdk.ModelContexts;
using InferenceLocality = Taldenix.Agent.Host.Core.Inference.Inference;
using HostTools = Taldenix.Agent.Host.Core.Tools;
using SdkConversation = Taldenix.Agent.Sdk.Conversation;
using SdkHosting = Taldenix.Agent.Sdk.Hosting;
using SdkIntegration = Taldenix.Agent.Sdk.Integration;
using SdkTools = Taldenix.Agent.Sdk.Tools;
using SdkWellKnePaths = Taldenix.Agent.Sdk.Fs.WellKnownPaths;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// State of a proposed replacement of a conversation's context.
/// </summary>
public enum ContextReplacementState
{
    /// <summary>
    /// The replacement has been proposed.
    /// </summary>
    Prepared,
    /// <summary>
    /// The replacement was accepted.
    /// </summary>
    Accepted,
    /// <summary>
    /// The replacement was rejected.
    /// </summary>
    Rejected,
}
