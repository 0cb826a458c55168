/*
 * Sets up theming for the agent and answers the host's readiness and handoff calls. OnLoad builds
 * a private service provider around a ThemeStore and ThemeManager, registers the manager as
 * "core.themes", and mounts the appearance surface on the settings page. Once ready, the plugin
 * restores the view state, starts the presentation and queues a refresh for activation. Handoff
 * captures and resumes the same views. OnLoad must run first, because the other entry points throw
 * or do nothing without its fields, and Stop cancels the queued refresh before disposing.
 */
using System.Collections.Immutable;
using System.Text.Json;

using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Core.Theming;

using Serilog;

/// <summary>
///     Loads the theme catalogue and its rule, applies the typography handoff across hosts, and registers
///     the appearance surface.
/// </summary>
public sealed class ThemesPlugin : AgentPlugin, ICoreProviderReadiness, ICoreProviderHandoff
{
    /// <summary>
    /// Cancels the activation refresh queued in WaitUntilReadyAsync, and Stop disposes it after
    /// use.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    private ThemePresentation? presentation;
    private AppearanceViews? views;
    /// <summary>
    /// The pending run-when-activated task, kept so Stop can await it before disposing the
    /// presentation.
    /// </summary>
    private Task? activation;

    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        IServiceProvider host = Context.HostServices;
        ThemeLocations paths = host.GetRequiredService<ThemeLocations>();
        CoreServiceRegistration registration = host.GetRequiredService<CoreServiceRegistration>();

        // Host singletons are copied into this collection so that the private provider can build
        // the theme types from them.
        var services = new ServiceCollection();
        services.AddSingleton(host.GetRequiredService<CoreSettings>());
        services.AddSingleton(host.GetRequiredService<AppearanceState>());
        services.AddSingleton(host.GetRequiredService<ThemeNotifications>());
        ILogger? logger = host.GetService<ILogger>();
        SettingsLocations locations = host.GetRequiredService<SettingsLocations>();
        // A factory is needed because only CoreSettings is in the collection, while the locations
        // and the optional logger come from the host.
        services.AddSingleton(provider => new ThemeStore(
            provider.GetRequiredService<CoreSettings>(), locations, paths, logger));
        services.AddSingleton<ThemeManager>();
        // Forwards to the ThemeManager singleton, so the interface and the concrete type share one
        // instance.
        services.AddSingleton<IThemeManagement>(provider => provider.GetRequiredService<ThemeManager>());
        services.AddSingleton<ThemePresentation>();
        services.AddSingleton<AppearanceViews>();

        IServiceProvider provided = registration.RegisterPrivateServices(services);
        presentation = provided.GetRequiredService<ThemePresentation>();
        views = provided.GetRequiredService<AppearanceViews>();

        registration.Register<IThemeManagement>("core.themes", provided.GetRequiredService<ThemeManager>());
        registration.RegisterReadiness(this);
        registration.RegisterHandoff(this);

        await Context.Ui.RegisterAsync<Views.AppearanceSurface>(
                "appearance", cancellationToken)
            .ConfigureAwait(false);
        // Its settings page: the settings sheet names the target, this surface fills it.
        await Context.Ui.AttachAsync("appearance", new SurfaceAttachmentRequest("appearance", new SemanticTargets("settings-appearance", []),
            SurfacePresentation.InsideEnd, SurfaceTrigger.Activation), cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask WaitUntilReadyAsync(
        CoreReadinessContext context,
        CancellationToken cancellationToken = default)
    {
        ThemePresentation presentation =
            this.presentation ?? throw new InvalidOperationException("Themes has not loaded.");
        // OnLoad assigns views together with presentation, so the check above also covers this
        // dereference.
        views!.RestoreFrom(context, "core.themes");
        await presentation.StartAsync(cancellationToken).ConfigureAwait(false);
        // The task is stored and not awaited, so readiness completes once the presentation has
        // started, and the refresh waits for activation.
        activation = Context.HostServices.GetRequiredService<CoreServiceRegistration>()
            .RunWhenActivatedAsync(context, presentation.RefreshAsync, stopping.Token);
    }

    public ValueTask<ImmutableDictionary<string, JsonElement>> CaptureAsync(
        CoreHandoffContext context,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult((views ?? throw new InvalidOperationException("Themes has not loaded."))
            .CaptureFor("core.themes"));
    }

    /// <summary>
    /// A release that is not retiring hands control back, so the views resume; a retiring release
    /// leaves them alone.
    /// </summary>
    public ValueTask ReleaseAsync(bool retiring)
    {
        if (!retiring)
        {
            views?.Resume();
        }

        return ValueTask.CompletedTask;
    }

    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        // Cancelling first makes a queued activation give up, so the await below does not wait for
        // activation that may never come.
        await stopping.CancelAsync().ConfigureAwait(false);
        try
        {
            if (activation is not null)
            {
                try
                {
                    await activation.ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stopping.IsCancellationRequested)
                {
                    // The activation gave up because the plugin is stopping.
                }
            }
        }
        finally
        {
            // Runs in finally, so the presentation is disposed even when the activation failed
            // with an error other than the stop cancellation.
            if (presentation is not null)
            {
                await presentation.DisposeAsync().ConfigureAwait(false);
            }

            presentation = null;
            activation = null;
            stopping.Dispose();
        }
    }
}
