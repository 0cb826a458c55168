/*
 * Sets Git up as a core service and a workflow tool when the plugin loads, and removes the tool
 * registrations when it stops. OnLoad builds a GitModule, wraps it in a GitService registered as
 * "core.git", and registers this object for readiness and handoff. The module receives a scope
 * resolver that turns host scope targets into file scopes. Readiness waits for the module to read
 * its capabilities, handoff capture awaits the module's fence, and release lifts that fence. All
 * three depend on OnLoad having set the module.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Git.Tools;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Git;

/// <summary>Git process and repository provider.</summary>
public sealed class GitPlugin : AgentPlugin, ICoreProviderReadiness, ICoreProviderHandoff
{
    /// <summary>
    /// Keeps the tool source and help registrations so Stop can dispose them. The list is cleared
    /// afterwards, so a second Stop finds nothing to dispose.
    /// </summary>
    private readonly List<IPluginRegistration> registrations = [];
    /// <summary>
    /// Null until OnLoad runs. Readiness and capture throw while it is null, and release does
    /// nothing.
    /// </summary>
    private GitModule? module;

    /// <inheritdoc />
    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IServiceProvider host = Context.HostServices;
        IFileAccess files = Context.Files;
        // The resolver lambda captures the file access from load time, so every scope lookup made
        // through the module uses it.
        module = GitModule.Create(host.GetRequiredService<Host.Core.Agent.ICommandSandboxProvider>(),
            (target, token) => ScopeAsync(files, target, token),
            host.GetRequiredService<IFileScopeFactory>());
        var provider = new GitService(module, Context.Processes, module.Scopes, bound: null);
        CoreServiceRegistration coreServices = host.GetRequiredService<CoreServiceRegistration>();
        coreServices.Register<Taldenix.Agent.Host.Core.Git.ICoreGit>(
            "core.git", provider);
        coreServices.RegisterReadiness(this);
        coreServices.RegisterHandoff(this);
        var implementation = new ToolImplementation(Context.Plugin.Id, Context.GenerationId);
        IPluginToolSourceRegistration source = await Context.Tools.RegisterSourceAsync("workflow", cancellationToken).ConfigureAwait(false);
        registrations.Add(source);
        registrations.Add(await WorkflowHelp.RegisterAsync(Context.Tools, "Git", typeof(GitTool).Assembly, cancellationToken).ConfigureAwait(false));
        // Publishes one complete, global snapshot under the id "default", holding only the Git
        // tool.
        await source.PublishAsync(new ToolSourceSnapshot("default", new ToolSourceScope(ToolSourceScopeKind.Global),
            ToolSourceState.Complete, [new DiscoveredTool(GitTool.Definition, new GitTool(implementation))]) { DisplayName = "Git" },
            cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        foreach (IPluginRegistration registration in registrations) await registration.DisposeAsync().ConfigureAwait(false);
        registrations.Clear();
    }

    /// <inheritdoc />
    public async ValueTask WaitUntilReadyAsync(CoreReadinessContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Readiness is the module's capability read finishing; the context is checked for null but
        // not otherwise used.
        await (module ?? throw new InvalidOperationException("Git has not loaded.")).ReadCapabilitiesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<ImmutableDictionary<string, System.Text.Json.JsonElement>> CaptureAsync(
        CoreHandoffContext context, CancellationToken cancellationToken = default)
    {
        // The fence is awaited before handing off. No state is captured, so the result is always
        // an empty dictionary.
        await (module ?? throw new InvalidOperationException("Git has not loaded.")).Fence.FenceAsync(cancellationToken).ConfigureAwait(false);
        return ImmutableDictionary<string, System.Text.Json.JsonElement>.Empty;
    }

    /// <inheritdoc />
    public ValueTask ReleaseAsync(bool retiring)
    {
        // A retiring release leaves the fence in place; only a non-retiring release lifts it.
        if (!retiring) module?.Fence.Unfence();
        return ValueTask.CompletedTask;
    }

    private static async Task<IFileScope> ScopeAsync(IFileAccess files, HostScopeTarget target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        // An unknown scope kind throws ArgumentOutOfRangeException. A null scope returned for a
        // known kind becomes a KeyNotFoundException.
        return await (target.Kind switch
        {
            HostScopeKind.Project => files.ForProjectAsync(target.Id, cancellationToken),
            HostScopeKind.Session => files.ForSessionAsync(target.Id, cancellationToken),
            HostScopeKind.Worker => files.ForWorkerAsync(target.Id, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(target))
        }).ConfigureAwait(false) ?? throw new KeyNotFoundException("The requested host scope is unavailable.");
    }
}
