using Microsoft.Extensions.Http;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Minimal first-party handler composition shim. Logger hooks become delegating
/// handlers: wrapping loggers are placed outermost, the others innermost next to
/// <see cref="PrimaryHandler"/>.
/// No standard Microsoft.Extensions.Http logging infrastructure is involved.
/// </summary>
internal sealed partial class SdkHttpMessageHandlerBuilder : HttpMessageHandlerBuilder
{
    private readonly IServiceProvider _services;
    private readonly TimeSpan _lifetime;
    private readonly SdkHttpConfiguration _configuration;
    private readonly SdkHttpGenerationPool _owner;
    private readonly SdkHttpPipelineEntry _entry;
    private HttpMessageHandler? _primary;

    internal SdkHttpMessageHandlerBuilder(string name, IServiceProvider services, TimeSpan lifetime,
        SdkHttpConfiguration configuration, SdkHttpGenerationPool owner, SdkHttpPipelineEntry entry)
    {
        Name = name;
        _services = services;
        _lifetime = lifetime;
        _configuration = configuration;
        _owner = owner;
        _entry = entry;
        AdditionalHandlers = new List<DelegatingHandler>();
        Loggers = [];
    }

    public override string Name { get; set; }
    public override IServiceProvider Services => _services;
    public override IList<DelegatingHandler> AdditionalHandlers { get; }

    public override HttpMessageHandler PrimaryHandler
    {
        // Created lazily so filters may replace the primary before it is ever built.
        get => _primary ??= CreatePrimary(_lifetime);
        set => _primary = value;
    }

    /// <summary>
    /// The unfinished primary transport, if creation reached it but the pipeline did not.
    /// </summary>
    internal HttpMessageHandler? CreatedPrimary => _primary;

    internal SdkHttpConfiguration Configuration => _configuration;
    internal SdkHttpLoggerDefinition[] Loggers { get; set; }

    /// <inheritdoc />
    public override HttpMessageHandler Build()
    {
        var fresh = new HashSet<DelegatingHandler>();
        foreach (DelegatingHandler? handler in AdditionalHandlers)
            if (handler is null || handler.InnerHandler is not null || !fresh.Add(handler))
                throw new InvalidOperationException(
                    "Delegating handlers must be fresh, distinct instances with no assigned inner handler.");
        return CreateHandlerPipeline(PrimaryHandler, AdditionalHandlers);
    }

    /// <summary>
    /// Instantiates logger hooks as native first-party delegating handlers.
    /// Called exactly once after filters have finished modifying <see cref="AdditionalHandlers"/>.
    /// </summary>
    internal void BuildLoggers()
    {
        foreach (SdkHttpLoggerDefinition definition in Loggers)
        {
            var wrapper = new SdkHttpLoggerHandler(definition.Factory(Services), _owner, _entry);
            // Wrapping loggers go to index 0, the outermost position; others go last, nearest the
            // primary.
            if (definition.Wrap) AdditionalHandlers.Insert(0, wrapper);
            else AdditionalHandlers.Add(wrapper);
        }
        // Emptied so a repeat call cannot add duplicate logging handlers.
        Loggers = Array.Empty<SdkHttpLoggerDefinition>();
    }

    private static HttpMessageHandler CreatePrimary(TimeSpan lifetime)
    {
        // Platforms without SocketsHttpHandler fall back without pooled connection lifetime
        // control.
        if (!SocketsHttpHandler.IsSupported) return new HttpClientHandler();
        var handler = new SocketsHttpHandler();
        // A negative lifetime, such as infinite, leaves the handler's default connection lifetime.
        if (lifetime >= TimeSpan.Zero)
            handler.PooledConnectionLifetime = lifetime;
        return handler;
    }
}
