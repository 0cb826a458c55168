using System.Runtime.Loader;
using Taldenix.Agent.Plugin;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Runs one assembly-backed plugin generation through its life: constructs the entry once, binds
/// its context, lets it register in OnLoad, publishes what it registered, starts it when event
/// delivery opens, and on retirement calls Stop (and OnShutdown when the application ends).
/// </summary>
internal sealed class PluginEntrypoint
{
    private readonly PluginGenerationLifetime generation;
    private PluginServiceBindings services;
    private PluginContext context;
    private readonly PluginPublicationState publication;
    private AgentPlugin? plugin;

    public PluginEntrypoint(PluginGenerationLifetime generation, PluginServiceBindings services, PluginContext context,
        PluginPublicationState publication)
    {
        this.generation = generation;
        this.services = services;
        this.context = context;
        this.publication = publication;
    }

    internal CoreServiceRegistration CoreServices => services.CoreServices!;

    /// <summary>The context that loaded the entry; null until the entry is constructed.</summary>
    internal AssemblyLoadContext LoadContext => plugin is null ? null! : AssemblyLoadContext.GetLoadContext(plugin.GetType().Assembly)!;

    internal async Task<PublishedPluginGeneration> InitializeAsync(CandidateKey candidate, Func<AgentPlugin> construct,
        CancellationToken cancellationToken)
    {
        if (!generation.TryEnter(PluginInvocationKind.Startup, out var invocation))
            throw new InvalidOperationException("The plugin generation is retiring.");
        using (invocation)
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, generation.Lifetime))
        {
            AgentPlugin entry = construct();
            entry.Bind(context);
            plugin = entry;
            generation.OwnSubscription(await generation.SubscribeCallbacksEnabledAsync(StartAsync, linked.Token).ConfigureAwait(false));
            await entry.OnLoad(linked.Token).ConfigureAwait(false);
        }
        // A plugin that turned itself off while loading is not published.
        if (generation.SelfDisableReason is { } reason) throw new PluginSelfDisabledException(reason);
        services.CoreServices?.Seal(plugin);
        return services.PreparePublication(candidate, generation, publication, plugin);
    }

    /// <summary>Start runs once, when the host opens event delivery to this generation.</summary>
    private async ValueTask StartAsync(CancellationToken cancellationToken)
    {
        if (plugin is not { } entry || !generation.TryEnter(PluginInvocationKind.Callback, out var invocation)) return;
        using (invocation)
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, generation.Lifetime))
        {
            try { await entry.Start(linked.Token).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                generation.Record(LogEventLevel.Error, "Lifecycle", "Plugin", "Start", "Failed", invocation.Id, error: exception);
                await generation.DisableSelfAsync("The plugin failed to start.", CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Drops the entry object and its bindings once the generation is released: the retired generation stays
    /// reachable while its unload is watched, so what it holds must not keep the unloading context alive.
    /// </summary>
    internal void Release() => (plugin, services, context) = (null, null!, null!);

    internal async Task RetireAsync(TimeSpan timeout, bool applicationShutdown)
    {
        PluginRetirement retirement = generation.BeginRetirement(timeout, publication, applicationShutdown,
            token => plugin?.OnShutdown(token) ?? ValueTask.CompletedTask,
            token => plugin?.Stop(token) ?? ValueTask.CompletedTask);
        await retirement.Completion.ConfigureAwait(false);
        // The private container, published under the entry's load context, would keep that context alive.
        if (services.CoreServices is { } core) await core.ReleasePrivateServicesAsync().ConfigureAwait(false);
    }
}

/// <summary>The plugin turned itself off during its load; the message is its reason.</summary>
internal sealed class PluginSelfDisabledException(string reason) : InvalidOperationException(reason);
