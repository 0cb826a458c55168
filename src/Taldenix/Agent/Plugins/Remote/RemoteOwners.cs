using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>Owner references carried on wire messages and records, mapped to host-scope targets by their three kind strings.</summary>
public static class RemoteOwners
{
    public static HostScopeTarget Target(RemoteOwner owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // Kind matching is ordinal and case-sensitive, so "Project" is rejected like any unknown
        // kind.
        HostScopeKind kind = owner.Kind switch
        {
            "project" => HostScopeKind.Project,
            "session" => HostScopeKind.Session,
            "worker" => HostScopeKind.Worker,
            var other => throw new ArgumentException(other + " is not an owner kind: use project, session or worker.")
        };
        return new HostScopeTarget(kind, owner.Id);
    }
}
