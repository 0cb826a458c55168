using Taldenix.Agent.Plugin;
namespace Taldenix.Agent.Host.Ui.Components.Shell;

/// <summary>
/// The host-route identity for one plugin startup. A public SurfaceId is not
/// enough: custom and managed routes can expose the same programmatic id.
/// </summary>
public sealed record PluginStartupIdentity(
    CandidateKey Candidate,
    string SurfaceId,
    string AttachmentId);

/// <summary>
/// A persistent parent-to-child chain through plugin starts. Sibling starts
/// share the same immutable parent, so neither one mutates the other's route.
/// </summary>
public sealed record PluginStartupAncestry(
    PluginStartupIdentity Identity,
    PluginStartupAncestry? Parent)
{
    /// <summary>
    /// Walks from this start up to the root; equality is by record value, so a repeat is any
    /// ancestor with the same candidate, surface and attachment ids.
    /// </summary>
    public bool Contains(PluginStartupIdentity identity)
    {
        for (var current = this; current is not null; current = current.Parent)
        {
            if (current.Identity == identity)
            {
                return true;
            }
        }

        return false;
    }
}
