using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Ui.Components.Sidebar;

public sealed class NavigationPlugin : AgentPlugin, ICoreProviderReadiness, ICoreProviderHandoff
{
    /// <summary>The surface this provider renders.</summary>
    private const string SurfaceId = "navigation";

    /// <summary>The capability consumers name to reach the navigation control.</summary>
    private const string NavigationCapability = "core.navigation";

    /// <summary>The navigation control consumers host, exposing only its surface identity.</summary>
    private sealed class Dock : ILeftNavigationControl, ICoreDockView
    {
        /// <summary>Creates the control over the surface it names.</summary>
        public Dock(string surfaceId) => SurfaceId = surfaceId;

        /// <summary>The surface identity the control is hosted under.</summary>
        public string SurfaceId { get; }
    }

    private ProjectSidebarState? views;
    private SurfaceMount? mount;

    /// <inheritdoc />
    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var host = base.Context.HostServices;

        // The provider owns only this enclosure. Consumers name the capability, so this remains
        // replaceable while the capability contract remains unchanged.
        var core = host.GetRequiredService<CoreServiceRegistration>();
        // A private container gives the sidebar state and the mount signal single instances shared
        // by this provider and its surface, separate from other providers.
        var services = new ServiceCollection();
        services.AddSingleton(host.GetRequiredService<CoreSettings>());
        services.AddSingleton(base.Context.Services.Logging);
        services.AddSingleton<ProjectSidebarState>();
        services.AddSingleton<SurfaceMount>();
        var provider = core.RegisterPrivateServices(services);

        this.views = provider.GetRequiredService<ProjectSidebarState>();
        this.mount = provider.GetRequiredService<SurfaceMount>();
        // Consumers reach the control only through the capability name, never through this type.
        core.Register<ILeftNavigationControl>(NavigationCapability, new Dock(SurfaceId));
        core.RegisterReadiness(this);
        core.RegisterHandoff(this);
        await base.Context.Ui
            .RegisterAsync<NavigationSurface>(SurfaceId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask WaitUntilReadyAsync(CoreReadinessContext context, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var views = this.views ?? throw new InvalidOperationException("Navigation has not loaded.");
        // Collapsed projects are loaded before handed-over state is restored, so restored state is
        // applied on top of them.
        await views.LoadCollapsedProjectsAsync(cancellationToken).ConfigureAwait(false);
        views.RestoreFrom(context, NavigationCapability);

        // Making the provided control visible is the first navigation activity, not plugin load.
        base.Context.HostServices.GetRequiredService<CoreDockMounts>().Stage(context, NavigationCapability, SurfaceId);
        // Readiness completes only once the surface has actually loaded and reported its mount,
        // not when it was merely staged.
        await this.mount!.Mounted.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public ValueTask<ImmutableDictionary<string, JsonElement>> CaptureAsync(CoreHandoffContext context, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Capturing before load throws instead of handing over an empty state.
        return ValueTask.FromResult((this.views ?? throw new InvalidOperationException("Navigation has not loaded."))
            .CaptureFor(NavigationCapability));
    }

    /// <inheritdoc />
    public ValueTask ReleaseAsync(bool retiring)
    {
        // When not retiring, this instance keeps serving after handing over, so its state resumes;
        // a retiring instance is left as it is.
        if (!retiring)
        {
            this.views?.Resume();
        }

        return ValueTask.CompletedTask;
    }
}
