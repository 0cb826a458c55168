/*
 * Declares the phases a core upgrade passes through as a single enum with no explicit values, so
 * Accepted is 0 and each later member is one higher.
 */
using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Hosting;
using Taldenix.Agent.Plugin;

using Microsoft.Extensions.DependencyInjection;

using Avalonia.Threading;


namespace Taldenix.Agent.Host.Core.Plugins;

public enum CoreUpgradePhase
{
    Accepted,
    Validating,
    Preparing,
    WaitingForSafePoint,
    RetiringDependents,
    RetiringTarget,
    Activating,
    CheckingHealth,
    /// <summary>
    /// Values follow declaration order, so inserting a member here renumbers every later phase.
    /// </summary>
    Recovering,
    Committed,
    Recovered,
    Rejected,
    Failed,
}
