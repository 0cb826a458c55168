using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// The Sessions product module. It builds its own private service graph, registers the session manager as the
/// <c>core.sessions</c> core service, exports the manager's continuation and clear roles, and registers the
/// render handoff with the host.
/// </summary>
public sealed class SessionsPlugin : AgentPlugin
{
    private const string ContinuationsExport = "sessions.continuations";
    private const string ClearsExport = "sessions.clears";

    private SessionManagerHandoff handoff;

    public override ValueTask OnLoad(CancellationToken cancellationToken)
    {
        // Cancellation is only checked here at the start; once registration begins, the remaining
        // steps run to completion.
        cancellationToken.ThrowIfCancellationRequested();
        IServiceProvider services = Context.HostServices;
        CoreServiceRegistration registration = services.GetRequiredService<CoreServiceRegistration>();

        // This module's private DI graph: its own manager, stores, and sources.
        ExportedServiceImports imports = services.GetRequiredService<ExportedServiceImports>();
        ServiceCollection implementationServices = new();
        // The private graph is built from an empty collection, so the module's manager, stores and
        // sources never resolve from the host container directly.
        IServiceProvider implementationServiceProvider = registration.RegisterPrivateServices(SessionsComposition.AddSessions(implementationServices, services, imports));

        SessionManager manager = implementationServiceProvider.GetRequiredService<SessionManager>();
        // The manager is bound before it is registered, so no consumer of core.sessions sees an
        // unbound manager.
        manager.BindCoreProvider();
        // The same id is passed to the handoff below; the two literals must stay equal.
        registration.Register("core.sessions", (ICoreSessions)manager);

        // Export the manager's two cross-boundary consumer roles before the handoff is created.
        registration.Export(ContinuationsExport, (IConversationContinuations)manager.Continuations);
        registration.Export(ClearsExport, (IConversationClears)manager.Clears);

        // The render handoff: the manager, its publication, this module's id, the host's inference view, the
        // inference source, and the startup-gate handle.
        handoff = new SessionManagerHandoff(
            manager,
            implementationServiceProvider.GetRequiredService<SessionsPublication>(),
            "core.sessions",
            services.GetRequiredService<IInferenceView>(),
            implementationServiceProvider.GetRequiredService<SessionsInferenceSource>(),
            services.GetRequiredService<PluginManagerRunState>().StartupFinished);
        // The handoff registers itself only after the manager, its exports and the startup gate
        // are all in place.
        handoff.Register(registration);

        return ValueTask.CompletedTask;
    }

    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        // Dispose the render handoff, if one was created, and drop the reference.
        SessionManagerHandoff manager = handoff;
        // Stop may run when OnLoad never created a handoff, so a null handoff is skipped.
        if (manager is not null)
            await manager.DisposeAsync().ConfigureAwait(false);
        // Clearing the field makes a second Stop a no-op instead of disposing twice.
        handoff = null;
    }
}
