/*
 * On load, builds the tool registry, registers BuiltInTools as "core.tools" and this plugin as a
 * readiness provider. It exports the PDF engine, the artifact inspector and the desktop and
 * browser controls, choosing headless versions when a HeadlessPresentation service exists. It then
 * registers and attaches the Tool Sources surface. WaitUntilReadyAsync later stores the generation
 * id that upgrade requests use. Stop disposes the two controls.
 */
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Headless;
using Taldenix.Agent.Host.Core.Agent.Views;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Tools.Platform;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Pdf;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>Registers the built-in tools, platform services and the Tool Sources surface.</summary>
public sealed class ToolsPlugin:AgentPlugin,ICoreProviderReadiness
{
    internal const string PdfEngineExport="pdf.engine";
    internal const string ApplicationInspectorExport="artifacts.application-inspector";
    internal const string DesktopControlExport="desktop.control";
    internal const string SystemBrowserExport="browser.system";
    private IDesktopControl? desktopControl;
    private ISystemBrowserControl? systemBrowserControl;
    /// <summary>
    /// Holds Guid.Empty until WaitUntilReadyAsync assigns the context's generation.
    /// </summary>
    private Guid generation;

    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var service=Context.HostServices;
        var upgrades=service.GetRequiredService<CoreUpgradeRequests>();
        var factory=service.GetRequiredService<PluginGenerationFactory>();
        var registry=ToolRegistry.Default(
            (ask,token)=>upgrades.RequestAsync(factory,generation,ask,token));
        var registrations=service.GetRequiredService<CoreServiceRegistration>();
        registrations.Register<ICoreTools>("core.tools",new BuiltInTools(registry));
        registrations.RegisterReadiness(this);
        registrations.Export<IPdfEngine>(PdfEngineExport,ToolsPlatform.CreatePdfEngine());
        registrations.Export<IApplicationArtifactInspector>(
            ApplicationInspectorExport,ToolsPlatform.CreateApplicationArtifactInspector());
        // Headless mode is detected only by whether a HeadlessPresentation service is registered.
        bool headless=service.GetService<HeadlessPresentation>()!=null;
        // Both controls are kept in fields so Stop can dispose whichever instances were exported.
        desktopControl=headless?(IDesktopControl)new HeadlessScreenTools.DesktopControl()
            :ToolsPlatform.CreateDesktopControl();
        systemBrowserControl=headless?(ISystemBrowserControl)new HeadlessScreenTools.SystemBrowserControl()
            :ToolsPlatform.CreateSystemBrowserControl();
        registrations.Export<IDesktopControl>(DesktopControlExport,desktopControl);
        registrations.Export<ISystemBrowserControl>(SystemBrowserExport,systemBrowserControl);
        // The surface is registered under "tool-sources" first, because the attachment below
        // refers to it by that id.
        await Context.Ui.RegisterAsync<ToolSourcesSurface>("tool-sources",cancellationToken)
            .ConfigureAwait(false);
        // Its settings page: the settings sheet names the target, this surface fills it.
        await Context.Ui.AttachAsync("tool-sources", new SurfaceAttachmentRequest("tool-sources", new SemanticTargets("settings-plugins-tool-sources", []),
            SurfacePresentation.InsideEnd, SurfaceTrigger.Activation), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each control is disposed only if it implements IDisposable.
    /// </summary>
    public override ValueTask Stop(CancellationToken cancellationToken)
    {
        (desktopControl as IDisposable)?.Dispose();
        (systemBrowserControl as IDisposable)?.Dispose();
        return ValueTask.CompletedTask;
    }

    public ValueTask WaitUntilReadyAsync(CoreReadinessContext context,CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // This assignment is what the registry's upgrade lambda picks up.
        generation=context.GenerationId;
        return ValueTask.CompletedTask;
    }
}
