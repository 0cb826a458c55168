/*
 * Reports a roster reorder outcome as a status and an optional position; the shared NotFound and
 * Unavailable results carry no position.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Permissions;

namespace Taldenix.Agent.Host.Core.Session;

public sealed record RosterReorderResult(
    RosterReorderStatus Status,
    int? Position)
{
    public static RosterReorderResult NotFound { get; } =
        new(RosterReorderStatus.NotFound, null);

    public static RosterReorderResult Unavailable { get; } =
        new(RosterReorderStatus.Unavailable, null);
}
