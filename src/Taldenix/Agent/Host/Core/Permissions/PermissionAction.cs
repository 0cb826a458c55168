using System.Text.Json;

using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Hosting;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Workspaces;

namespace Taldenix.Agent.Host.Core.Permissions;

/// <summary>
/// Answer given to a permission question.
/// </summary>
public enum PermissionAction
{
    /// <summary>
    /// Grants the requested capability.
    /// </summary>
    Allow,
    /// <summary>
    /// Leaves the capability to the user, who is asked.
    /// </summary>
    Ask,
    /// <summary>
    /// Refuses the requested capability.
    /// </summary>
    Block,
}
