/*
 * Declares the three ways a core role's source can be chosen: bundled, explicit or disabled.
 */
using System.Collections.Immutable;
using System.Runtime.Loader;

using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

internal enum CoreRoleChoice
{
    Bundled,
    Explicit,
    Disabled,
}
