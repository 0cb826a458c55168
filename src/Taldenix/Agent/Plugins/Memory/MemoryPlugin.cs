using Microsoft.Extensions.Logging;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Memory.Contracts;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;

namespace Taldenix.Agent.Plugins.Memory;

/// <summary>
/// The Memory plugin (taldenix.memory): grep, file_search, context_search and memory over the Search service the
/// session store's provider connects ("memory.search"), and the memory sources document exported as "memory.sources".
/// </summary>
public sealed class MemoryPlugin : AgentPlugin, IDataStoreHolder
{
    /// <summary>Names the exported memory sources document.</summary>
    public const string SourcesExport = "memory.sources";
    private readonly MemoryConnection connection = new();
    private readonly List<IPluginRegistration> registrations = [];
    private ISearchServiceConnector? connector;
    private SearchServiceLog? serviceLog;
    private ILogger? logger;

    /// <inheritdoc />
    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        logger = Context.Services.Logging.CreateLogger(typeof(MemoryPlugin).FullName!);
        connector = Context.Services.Import<ISearchServiceConnector>("core.session-store", "memory.search");
        Context.Services.Export<IMemorySourcesAdministration>(SourcesExport, new MemorySources(connection));
        var account = Context.TaldenixAccount ?? throw new InvalidOperationException("The Memory plugin needs the signed-in account.");
        IPluginToolSourceRegistration source = await Context.Tools.RegisterSourceAsync("memory", cancellationToken).ConfigureAwait(false);
        registrations.Add(source);
        await source.PublishAsync(
            new("default", new(ToolSourceScopeKind.Host), ToolSourceState.Available,
            [
                new(MemoryToolDefinitions.GrepDefinition, new GrepTool(connection)),
                new(MemoryToolDefinitions.FileSearchDefinition, new IndexedSearchTool(connection, SearchDomain.File)),
                new(MemoryToolDefinitions.ContextSearchDefinition, new IndexedSearchTool(
                    new AccountContextSearch(connection, async token => await account.RequireAsync(token).ConfigureAwait(false)), SearchDomain.Memory)),
                new(MemoryToolDefinitions.MemoryDefinition, new MemoryTool(new MemoryWriter(connection, account.RequireAsync))),
            ])
            {
                DisplayName = "Memory",
                ControlKey = Context.Plugin.Id
            },
            cancellationToken).ConfigureAwait(false);
        // The host calls ReleaseAsync and ReopenAsync while the stored data moves, for as long as this is held.
        registrations.Add(await Context.DataStore.HoldAsync(this, cancellationToken).ConfigureAwait(false));
    }

    /// <inheritdoc />
    public override async ValueTask Start(CancellationToken cancellationToken) => await ConnectAsync(cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    public async ValueTask ReleaseAsync(CancellationToken cancellationToken) => await CloseAsync(cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    public async ValueTask ReopenAsync(CancellationToken cancellationToken) => await ConnectAsync(cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        // The tools and the hold come off first, so no new call reaches the client being closed.
        foreach (var registration in registrations)
        {
            await registration.DisposeAsync().ConfigureAwait(false);
        }
        registrations.Clear();
        await CloseAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task ConnectAsync(CancellationToken cancellationToken)
    {
        var client = await connector!.ConnectAsync(cancellationToken).ConfigureAwait(false);
        serviceLog = new SearchServiceLog(client, logger!);
        connection.Use(client);
    }

    /// <summary>Waits for the calls in flight, then closes the client they used and its log.</summary>
    private async Task CloseAsync(CancellationToken cancellationToken)
    {
        var closed = await connection.PauseAsync(cancellationToken).ConfigureAwait(false);
        if (Interlocked.Exchange(ref serviceLog, null) is { } log) await log.DisposeAsync().ConfigureAwait(false);
        if (closed is not null) await closed.DisposeAsync().ConfigureAwait(false);
    }
}
