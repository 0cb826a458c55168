/*
 * Wraps a service provider for one plugin generation, answering four host types itself and
 * forwarding every other lookup to the inner provider. Any IServiceProvider or
 * IServiceScopeFactory handed back is rewrapped, so child providers and scopes keep the same
 * plugin id, generation, core registration, runtime factory and logger factory. Each resolution,
 * scope creation and scope disposal is timed and written through Record, and a failing lookup is
 * logged before it is rethrown. BindRuntime may attach the runtime factory once after
 * construction.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Debugging;
using ILogger = Serilog.ILogger;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PluginHostServices : IServiceProvider, IKeyedServiceProvider
{
    private readonly IServiceProvider provider;
    private readonly ILogger logger;
    private readonly string pluginId;
    private readonly Guid generationId;
    /// <summary>
    /// May be null; then unkeyed lookups of the registration or its imports return null, or throw
    /// when a required lookup is made.
    /// </summary>
    private readonly CoreServiceRegistration? coreServices;
    private readonly Serilog.Extensions.Logging.SerilogLoggerFactory loggers;
    /// <summary>
    /// Not readonly: it starts null or set by the constructor, can be set once more by BindRuntime,
    /// and Resolve reads it with Volatile.Read.
    /// </summary>
    private PluginGenerationFactory? runtimeFactory;

    public PluginHostServices(
        IServiceProvider provider,
        ILogger logger,
        string pluginId,
        Guid generationId,
        CoreServiceRegistration? coreServices,
        PluginGenerationFactory? runtimeFactory = null)
        : this(provider, logger, pluginId, generationId, coreServices, runtimeFactory, null)
    {
    }

    /// <summary>
    /// Child and scope wrappers use this constructor to share the parent's logger factory instead
    /// of building a new one.
    /// </summary>
    private PluginHostServices(
        IServiceProvider provider,
        ILogger logger,
        string pluginId,
        Guid generationId,
        CoreServiceRegistration? coreServices,
        PluginGenerationFactory? runtimeFactory,
        Serilog.Extensions.Logging.SerilogLoggerFactory? loggers)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        if (generationId == Guid.Empty)
        {
            throw new ArgumentException("A generation ID cannot be empty.", nameof(generationId));
        }

        this.provider = provider;
        this.logger = logger.ForContext(
            "SourceContext",
            "Taldenix.Agent.Host.Plugins.HostServices");
        this.pluginId = pluginId;
        this.generationId = generationId;
        this.coreServices = coreServices;
        this.runtimeFactory = runtimeFactory;
        // The factory is built from the logger as passed in, not the SourceContext-tagged field,
        // and adds PluginId and GenerationId to every event.
        this.loggers = loggers ?? new Serilog.Extensions.Logging.SerilogLoggerFactory(
            logger
                .ForContext("PluginId", pluginId)
                .ForContext("GenerationId", generationId));
    }

    internal ILoggerFactory Loggers => loggers;

    /// <summary>
    /// CompareExchange installs the factory only while none is set, so binding the same instance
    /// twice does nothing, and binding a different one throws. For example, constructed with
    /// factory A, BindRuntime(A) passes and BindRuntime(B) throws. Wrappers already created have
    /// copied the field, so a later bind does not reach them.
    /// </summary>
    internal void BindRuntime(PluginGenerationFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        var existing = Interlocked.CompareExchange(ref runtimeFactory, factory, null);
        if (existing != null && !ReferenceEquals(existing, factory))
        {
            throw new InvalidOperationException("The generation already belongs to another renderer runtime.");
        }
    }

    public object? GetService(Type serviceType)
        => Resolve(serviceType, keyed: false, serviceKey: null, required: false);

    public object? GetKeyedService(Type serviceType, object? serviceKey)
        => Resolve(serviceType, keyed: true, serviceKey: serviceKey, required: false);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
        => Resolve(serviceType, keyed: true, serviceKey: serviceKey, required: true)!;

    private object? Resolve(Type serviceType, bool keyed, object? serviceKey, bool required)
    {
        ArgumentNullException.ThrowIfNull(serviceType);
        var started = Stopwatch.GetTimestamp();
        // AssemblyQualifiedName can be null, for example for a generic type parameter, so the log
        // name falls back to FullName and then Name.
        var typeName = serviceType.AssemblyQualifiedName ?? serviceType.FullName ?? serviceType.Name;
        try
        {
            object? result;
            // A keyed request with a null key counts as unkeyed, so it can still be served by the
            // four host-answered cases below.
            var unkeyed = !keyed || serviceKey == null;
            if (unkeyed && serviceType == typeof(CoreServiceRegistration))
            {
                // The inner provider is still queried and its answer discarded. Any exception from
                // that call reaches the catch below and is recorded as Failed, just as with
                // forwarded lookups.
                _ = provider.GetService(typeof(IServiceProvider));
                result = coreServices;
                if (required && result == null)
                {
                    throw new InvalidOperationException("Core service registration is unavailable.");
                }
            }
            else if (unkeyed && serviceType == typeof(ExportedServiceImports))
            {
                _ = provider.GetService(typeof(IServiceProvider));
                result = coreServices?.Imports;
                if (required && result == null)
                {
                    throw new InvalidOperationException("This generation declares no service imports.");
                }
            }
            else if (unkeyed
                && serviceType == typeof(PluginGenerationFactory)
                && Volatile.Read(ref runtimeFactory) is { } factory)
            {
                _ = provider.GetService(typeof(IServiceProvider));
                result = factory;
            }
            else if (unkeyed && serviceType == typeof(ILoggerFactory))
            {
                _ = provider.GetService(typeof(IServiceProvider));
                result = loggers;
            }
            else
            {
                // A required flag only arrives from GetRequiredKeyedService, so the unkeyed arm
                // never needs a required variant.
                result = keyed
                    ? required
                        ? provider.GetRequiredKeyedService(serviceType, serviceKey)
                        : provider.GetKeyedService(serviceType, serviceKey)
                    : provider.GetService(serviceType);
            }

            // Rewrapping applies only when the requested type is exactly IServiceProvider or
            // IServiceScopeFactory. If the inner provider returns itself, this wrapper is reused;
            // any other provider gets a new wrapper sharing this one's state.
            var wrapped = result switch
            {
                IServiceProvider child when serviceType == typeof(IServiceProvider)
                    => ReferenceEquals(child, provider)
                        ? this
                        : new PluginHostServices(
                            child,
                            logger,
                            pluginId,
                            generationId,
                            coreServices,
                            runtimeFactory,
                            loggers),
                IServiceScopeFactory scopeFactory when serviceType == typeof(IServiceScopeFactory)
                    => new ScopeFactory(this, scopeFactory),
                _ => result
            };
            // The outcome comes from the unwrapped result, so it reads Missing exactly when the
            // inner lookup or local field gave null.
            Record(
                "Resolve",
                typeName,
                keyed,
                result == null ? "Missing" : "Resolved",
                started,
                null);
            return wrapped;
        }
        catch (Exception exception)
        {
            // Record swallows its own failures, so the rethrow always carries the original
            // exception.
            Record("Resolve", typeName, keyed, "Failed", started, exception);
            throw;
        }
    }

    private sealed class ScopeFactory(
        PluginHostServices owner,
        IServiceScopeFactory factory)
        : IServiceScopeFactory
    {
        public IServiceScope CreateScope()
        {
            var started = Stopwatch.GetTimestamp();
            try
            {
                // The scope's provider is wrapped as well, so lookups inside a scope are logged
                // and host-answered like the root.
                var scope = new Scope(owner, factory.CreateScope());
                owner.Record(
                    "CreateScope",
                    typeof(IServiceScope).FullName!,
                    keyed: false,
                    "Created",
                    started,
                    null);
                return scope;
            }
            catch (Exception exception)
            {
                owner.Record(
                    "CreateScope",
                    typeof(IServiceScope).FullName!,
                    keyed: false,
                    "Failed",
                    started,
                    exception);
                throw;
            }
        }
    }

    private sealed class Scope : IServiceScope, IAsyncDisposable
    {
        private readonly PluginHostServices owner;
        private readonly IServiceScope scope;
        /// <summary>
        /// 0 until the first Dispose or DisposeAsync, then 1. Interlocked.Exchange lets only the
        /// first call, even a concurrent one, do the work; later calls return silently.
        /// </summary>
        private int disposed;

        internal Scope(PluginHostServices owner, IServiceScope scope)
        {
            this.owner = owner;
            this.scope = scope;
            ServiceProvider = new PluginHostServices(
                scope.ServiceProvider,
                owner.logger,
                owner.pluginId,
                owner.generationId,
                owner.coreServices,
                owner.runtimeFactory,
                owner.loggers);
        }

        public IServiceProvider ServiceProvider { get; }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            var started = Stopwatch.GetTimestamp();
            try
            {
                scope.Dispose();
                owner.Record(
                    "DisposeScope",
                    typeof(IServiceScope).FullName!,
                    keyed: false,
                    "Disposed",
                    started,
                    null);
            }
            catch (Exception exception)
            {
                owner.Record(
                    "DisposeScope",
                    typeof(IServiceScope).FullName!,
                    keyed: false,
                    "Failed",
                    started,
                    exception);
                // The flag is already set, so after a failed disposal a second attempt returns
                // without retrying.
                throw;
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            var started = Stopwatch.GetTimestamp();
            try
            {
                // An inner scope without async disposal falls back to synchronous Dispose, and the
                // result is still logged under DisposeScopeAsync.
                if (scope is IAsyncDisposable asyncDisposable)
                {
                    await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                }
                else
                {
                    scope.Dispose();
                }

                owner.Record(
                    "DisposeScopeAsync",
                    typeof(IServiceScope).FullName!,
                    keyed: false,
                    "Disposed",
                    started,
                    null);
            }
            catch (Exception exception)
            {
                owner.Record(
                    "DisposeScopeAsync",
                    typeof(IServiceScope).FullName!,
                    keyed: false,
                    "Failed",
                    started,
                    exception);
                throw;
            }
        }
    }

    /// <summary>
    /// Logs at Debug on success and at Error when an exception is given, with elapsed milliseconds
    /// measured from the Stopwatch timestamp taken by the caller.
    /// </summary>
    private void Record(
        string operation,
        string serviceType,
        bool keyed,
        string outcome,
        long started,
        Exception? error)
    {
        try
        {
            logger.Write(
                error == null ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Error,
                "Plugin host service {Operation}: {ServiceType} {Outcome}; plugin {PluginId}, generation {GenerationId}, keyed {Keyed}, elapsed {ElapsedMs}, error type {ErrorType}: {ErrorDetails}",
                operation,
                serviceType,
                outcome,
                pluginId,
                generationId,
                keyed,
                Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                error?.GetType().FullName,
                error == null ? null : LiveDiagnostics.ExceptionText(error));
        }
        catch (Exception)
        {
            // A failure to log falls back to Serilog's SelfLog. If that fails too, it is ignored,
            // so diagnostics never change the outcome of a lookup or disposal.
            try
            {
                SelfLog.WriteLine(
                    "Taldenix plugin HostServices diagnostics could not be emitted.");
            }
            catch (Exception)
            {
            }
        }
    }
}
