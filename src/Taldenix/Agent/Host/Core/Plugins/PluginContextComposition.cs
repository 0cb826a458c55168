/*
 * Builds one plugin generation's PluginContext from its descriptor, its prepared service bindings
 * and the host's runtime ports. PluginRuntimeBindings carries the host-side ports and the
 * identities they were made for. Compose first rejects a fenced generation, inputs from another
 * plugin, version or generation, and null ports, then binds the factory, UI, docks and shell
 * items, wraps several host services per generation, claims composition on the generation and
 * finally binds the surfaces to the new context.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Host-owned runtime ports and current identities applied as one coherent operation.
/// </summary>
internal sealed record PluginRuntimeBindings(string PluginId, Guid GenerationId, string PackageDirectory,
    IUiTargetResolver Targets, PluginDockHost RightPanels, PluginDockHost BottomPanels, PluginDockHost LeftPanels,
    PluginShellItems ShellItems, IPluginAssembly Assembly,
    System.Collections.Immutable.ImmutableArray<Taldenix.Agent.Plugin.PluginDependencyBinding> Dependencies)
{
    /// <summary>
    /// Optional; when present Compose binds it into the host services before the context is built.
    /// </summary>
    internal PluginGenerationFactory? Factory { get; init; }
}

/// <summary>
/// Atomically joins descriptor, prepared services, dock bindings, packaging context, and callback ports.
/// </summary>
internal static class PluginContextComposition
{
    internal static PluginContext Compose(
        PluginDescriptor descriptor, PluginGenerationLifetime generation,
        PluginServiceBindings prepared, PluginRuntimeBindings runtime)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(runtime);
        // The fence check runs before anything is bound, so a fenced generation leaves the inputs
        // untouched.
        generation.ThrowIfFenced();
        // For example, prepared bindings from an earlier generation of the same plugin fail the
        // generation-id check even though the plugin id matches.
        if (descriptor.Id != generation.PluginId || descriptor.Version != generation.Version ||
            prepared.PluginId != generation.PluginId || prepared.GenerationId != generation.GenerationId ||
            runtime.PluginId != generation.PluginId || runtime.GenerationId != generation.GenerationId)
            throw new ArgumentException("All context inputs must belong to the same plugin version and generation.");
        ArgumentNullException.ThrowIfNull(prepared.Sessions, "sessions");
        ArgumentNullException.ThrowIfNull(runtime.Targets, "targets");
        ArgumentNullException.ThrowIfNull(runtime.RightPanels, "rightPanels");
        ArgumentNullException.ThrowIfNull(runtime.BottomPanels, "bottomPanels");
        ArgumentNullException.ThrowIfNull(runtime.LeftPanels, "leftPanels");
        ArgumentNullException.ThrowIfNull(runtime.ShellItems, "shellItems");
        // The cast requires HostServices to be a PluginHostServices; any other implementation
        // throws InvalidCastException.
        var services = (PluginHostServices)prepared.HostServices;
        if (runtime.Factory is { } factory) services.BindRuntime(factory);
        IPluginUi ui = prepared.BindUi(generation, runtime.Targets);
        // Dock hosts are passed in right, bottom, left order, and Encryption is set through the
        // initializer rather than the constructor.
        var context = new PluginContext(descriptor, generation.GenerationId, runtime.PackageDirectory,
            prepared.Settings, prepared.Persistence, prepared.SecureStore, prepared.Files, prepared.Processes,
            prepared.CommandShell, prepared.TerminalShell, prepared.Git, prepared.Web, prepared.AccountAccess,
            prepared.Browser, prepared.Notifications, prepared.Models, prepared.Inference, prepared.Sessions,
            prepared.BackgroundWorkers, prepared.DataStore, prepared.Bus, prepared.Prompts, prepared.Tools,
            prepared.AgentContext, prepared.Commands, prepared.Composer, ui,
            PluginDockHost.Bind(generation, [runtime.RightPanels, runtime.BottomPanels, runtime.LeftPanels]),
            runtime.ShellItems.Bind(generation, descriptor.Name),
            prepared.FileOpeners, prepared.HostServices,
            new PluginGenerationAssemblies(generation, runtime.Assembly, runtime.Dependencies),
            new PluginGenerationFolderPicker(services, generation),
            new PluginGenerationFolderReveal(services, generation),
            new PluginGenerationTaldenixAccount(services, generation, prepared.AdministrationGate),
            new PluginServices(prepared.CoreServices, services.Loggers),
            prepared.Diagnostics, prepared.HostUpgrades, prepared.PersonSends, prepared.Conversations,
            prepared.PromptQueue, prepared.AttachmentRules, prepared.HostAdministration, prepared.Notices,
            services.GetRequiredService<IClipboardService>(),
            generation.DisableSelfAsync, generation.Lifetime) { Encryption = prepared.Encryption };
        // Composition is claimed only after every binding and the constructor succeed, so an
        // exception above leaves it unclaimed.
        generation.ClaimContextComposition();
        // Surfaces are bound after the claim and receive the finished context.
        prepared.Surfaces.BindContext(context);
        return context;
    }
}
