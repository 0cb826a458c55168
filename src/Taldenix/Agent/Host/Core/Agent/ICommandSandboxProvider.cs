/*
 * Declares how the host starts commands in the sandbox. StartAsync launches a request for an owner
 * and returns a managed session. Processes catalogs what is running.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>Starts commands inside the platform's sandbox.</summary>
public interface ICommandSandboxProvider
{
    IProcessCatalog Processes { get; }

    SandboxCapabilities Capabilities { get; }

    ProcessCapabilities ProcessCapabilities { get; }

    bool BuildStepsRunAtFullAccess { get; }

    /// <summary>
    /// The shutdown grace period is given with each start, not fixed by the provider.
    /// </summary>
    Task<IManagedProcessSession> StartAsync(
        SandboxProcessRequest request,
        ResourceOwner owner,
        TimeSpan shutdownGracePeriod,
        CancellationToken cancellationToken = default);
}
