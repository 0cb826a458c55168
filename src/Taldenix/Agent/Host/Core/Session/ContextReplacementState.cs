using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Persist;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Workspaces;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Threading;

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
