/*
 * Provides the core.plugin-management service. On load it builds a PluginManager from the host
 * services, registers it together with this class as readiness and handoff participant, resolves
 * the views from a private container, and registers three UI surfaces, attaching two to settings
 * targets. WaitUntilReadyAsync restores view state and then either prepares startup or attaches to
 * an existing generation, depending on whether the run state already has one activated.
 * CaptureAsync hands the view state on, ReleaseAsync resumes the views when not retiring, and Stop
 * detaches the manager. OnLoad must run before the readiness and handoff calls, which throw
 * otherwise.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Plugins.Views;
using Taldenix.Agent.Host.Core.Plugins.Views.Dashboard;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed class PluginManagementPlugin : AgentPlugin, ICoreProviderReadiness, ICoreProviderHandoff
{
    private PluginManager? manager;
    private PluginManagementViews? views;
    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // ActivatorUtilities fills the constructor's dependencies from the host services even
        // though PluginManager itself is not registered there.
        manager = ActivatorUtilities.CreateInstance<PluginManager>(Context.HostServices);
        manager.BindProvider(Context.GenerationId);
        var registration = Context.HostServices.GetRequiredService<CoreServiceRegistration>();
        registration.Register<IPluginManagement>("core.plugin-management", manager);
        registration.RegisterReadiness(this);
        registration.RegisterHandoff(this);
        // The views live in a private container, so they are resolved from what
        // RegisterPrivateServices returns rather than from the host services.
        var privateServices = new ServiceCollection();
        privateServices.AddSingleton<PluginManagementViews>();
        views = registration.RegisterPrivateServices(privateServices)
            .GetRequiredService<PluginManagementViews>();
        await Context.Ui.RegisterAsync<PluginManagementSurface>("management",
            cancellationToken).ConfigureAwait(false);
        await Context.Ui.RegisterAsync<TopicsSurface>("topics",
            cancellationToken).ConfigureAwait(false);
        await Context.Ui.RegisterAsync<SystemDashboardSurface>("system-dashboard",
            cancellationToken).ConfigureAwait(false);
        // Its settings pages: the settings sheet names the targets, these surfaces fill them.
        await Context.Ui.AttachAsync("management", new SurfaceAttachmentRequest("management", new SemanticTargets("settings-plugins-installed", []),
            SurfacePresentation.InsideEnd, SurfaceTrigger.Activation), cancellationToken).ConfigureAwait(false);
        await Context.Ui.AttachAsync("topics", new SurfaceAttachmentRequest("topics", new SemanticTargets("settings-plugins-topics", []),
            SurfacePresentation.InsideEnd, SurfaceTrigger.Activation), cancellationToken).ConfigureAwait(false);
    }
    public async ValueTask WaitUntilReadyAsync(CoreReadinessContext context,
        CancellationToken cancellationToken = default)
    {
        var current = manager ?? throw new InvalidOperationException(
            "Management policy has not loaded.");
        // The same key is used as in CaptureFor, so view state captured by an earlier provider
        // carries over here.
        views!.RestoreFrom(context, "core.plugin-management");
        // No activated generation means a first startup; otherwise this provider attaches to the
        // running one, and WaitAsync only stops the wait on cancellation without cancelling
        // AttachAsync itself.
        if (Context.HostServices.GetRequiredService<PluginManagerRunState>().Activated is null)
            await current.PrepareStartupAsync(cancellationToken).ConfigureAwait(false);
        else
            await current.AttachAsync(
                Context.HostServices.GetRequiredService<PluginGenerationFactory>())
                .WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<ImmutableDictionary<string, JsonElement>> CaptureAsync(
        CoreHandoffContext context, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult((views ?? throw new InvalidOperationException(
            "Management views have not loaded.")).CaptureFor("core.plugin-management"));
    }

    public ValueTask ReleaseAsync(bool retiring)
    {
        // Only a provider that keeps serving after the handoff resumes its views; a retiring one
        // leaves them as captured.
        if (!retiring) views?.Resume();
        return ValueTask.CompletedTask;
    }

    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        // The manager is cleared after detaching, so a second Stop does nothing and a later
        // readiness call throws.
        if (manager is { } current)
        {
            await current.DetachAsync().ConfigureAwait(false);
            manager = null;
        }
    }
}
