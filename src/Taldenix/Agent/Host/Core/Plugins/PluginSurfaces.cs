/*
 * Collects one plugin generation's surface registrations against its manifest declarations, then
 * turns them into immutable published surfaces. The constructor indexes the declared surfaces by
 * ordinal ID and gives those IDs to a binding set whose withdrawal callback removes a surface from
 * publication for this plugin and generation. BindContext must run before PreparePublication,
 * because each published surface captures the context binding that exists at that moment. Without
 * a bound context, CanMount and CanStage stay false.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>The private mutable registration collector read while composing one generation.</summary>
public sealed class PluginSurfaces
{
    private readonly PluginGenerationLifetime generation;
    private readonly ImmutableDictionary<string, PluginSurfaceDeclaration> declarations;
    private readonly PluginDeclaredBindings<Type> bindings;
    private readonly PluginPublicationState publication;
    private PluginBinding<PluginContext>? context;

    internal PluginSurfaces(PluginManifest manifest, PluginGenerationLifetime generation, PluginPublicationState publication)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // A manifest from another plugin or version is rejected, so declarations cannot be mixed
        // across generations.
        if (manifest.Id != generation.PluginId || manifest.Version != generation.Version) throw new ArgumentException("Surface declarations must belong to this plugin generation.", nameof(manifest));
        this.generation = generation;
        this.publication = publication;
        // ToImmutableDictionary throws on a repeated surface ID, so duplicate declarations fail
        // construction.
        declarations = manifest.Surfaces.ToImmutableDictionary(surface => surface.Id, StringComparer.Ordinal);
        bindings = new PluginDeclaredBindings<Type>(declarations.Keys, generation, publication, id => publication.WithdrawSurface(generation.PluginId, generation.GenerationId, id));
    }

    public IPluginRegistration Register<TSurface>(string surfaceId) where TSurface : AgentSurface => Register(surfaceId, typeof(TSurface));

    internal IPluginRegistration Register(string surfaceId, Type surfaceType)
    {
        ArgumentNullException.ThrowIfNull(surfaceType);
        // Rejects types not derived from AgentSurface, abstract types and open generics such as
        // Foo<>, because none of these can be instantiated.
        if (!typeof(AgentSurface).IsAssignableFrom(surfaceType) || surfaceType.IsAbstract || surfaceType.ContainsGenericParameters) throw new ArgumentException("A surface must be a concrete, closed AgentSurface type.", nameof(surfaceType));
        return bindings.Register(surfaceId, surfaceType);
    }

    /// <summary>
    /// Each entry pairs a declaration looked up by its ID with the current context binding, which
    /// is null if BindContext has not run yet.
    /// </summary>
    internal ImmutableDictionary<string, PublishedPluginSurface> PreparePublication() => bindings.PreparePublication().ToImmutableDictionary(pair => pair.Key, pair => new PublishedPluginSurface(declarations[pair.Key], generation, pair.Value, context), StringComparer.Ordinal);

    internal void BindContext(PluginContext context)
    {
        // Only one context may be bound, and it must carry this generation's plugin ID and
        // generation ID.
        if (this.context is not null || context.Plugin.Id != generation.PluginId || context.GenerationId != generation.GenerationId) throw new InvalidOperationException("Surfaces require their generation's single composed context.");
        this.context = new PluginBinding<PluginContext>(generation, context, publication, null, true);
    }
}

/// <summary>An immutable harness declaration fused with one plugin's binding blueprint.</summary>
public sealed class PublishedPluginSurface
{
    private readonly PluginGenerationLifetime generation;
    private readonly PluginBinding<Type> binding;
    private readonly PluginBinding<PluginContext>? context;

    internal PublishedPluginSurface(PluginSurfaceDeclaration declaration, PluginGenerationLifetime generation, PluginBinding<Type> binding, PluginBinding<PluginContext>? context = null)
    {
        Declaration = declaration;
        this.generation = generation;
        this.binding = binding;
        this.context = context;
    }

    internal PluginSurfaceDeclaration Declaration { get; }
    internal string PluginId => generation.PluginId;
    internal Guid GenerationId => generation.GenerationId;
    internal bool IsRegistered => binding.IsRegistered;
    internal PluginGenerationLifetime Generation => generation;
    /// <summary>
    /// Mounting also needs the generation to still accept callbacks, while staging needs only both
    /// bindings registered. A surface published without a context can do neither.
    /// </summary>
    internal bool CanMount => generation.CanReceiveCallbacks && context?.IsRegistered == true && binding.IsRegistered;
    internal bool CanStage => context?.IsRegistered == true && binding.IsRegistered;
    /// <summary>
    /// Staged acquisitions count as readiness invocations and live ones as callbacks, for both the
    /// type lease and the context lease.
    /// </summary>
    internal static PluginInvocationKind MountKind(bool staged) => staged ? PluginInvocationKind.Readiness : PluginInvocationKind.Callback;
    internal PluginBinding<PluginContext>.Lease? AcquireContext(bool staged = false) => context?.Acquire(MountKind(staged));
    internal PluginBinding<Type>.Lease? Acquire(bool staged = false) => binding.Acquire(MountKind(staged));
}
