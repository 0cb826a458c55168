using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Sdk;
using Taldenix.Mcp.Contracts;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// The catalog last listed from a server, saved so that it can be shown before the server answers and when the
/// server cannot be reached.
/// </summary>
internal sealed record McpCachedCatalog(
    string Fingerprint,
    DateTimeOffset FetchedAt,
    McpServerCapabilities Capabilities,
    IReadOnlyList<McpTool> Tools,
    IReadOnlyList<McpResource> Resources,
    IReadOnlyList<McpResourceTemplate> Templates,
    IReadOnlyList<McpPrompt> Prompts);

/// <summary>
/// The result of one attempt to list a server. A server that is named but does not answer is not the same as a server
/// with nothing to offer, so the attempt keeps its failure apart from the catalog it left behind.
/// </summary>
internal sealed record McpCatalogFetch(McpCachedCatalog? Catalog, string? Failure, bool SignInRequired = false);

/// <summary>
/// Reads and writes the catalog each server last listed, in the catalogs folder of the store's user directory.
/// </summary>
internal sealed class McpCatalogCache
{
    private readonly IDataStore store;
    private readonly Func<McpRuntimeDefinition, McpDiagnostics, CancellationToken, Task<McpConnection>> connect;
    private readonly TimeSpan timeout;
    private readonly CancellationToken lifetime;

    /// <summary>
    /// One fetch per server with the same fingerprint, shared by every caller instead of each starting their own.
    /// </summary>
    private readonly Lock gate = new();
    private readonly Dictionary<string, (string Fingerprint, Task<McpCatalogFetch> Fetch)> fetches = new(StringComparer.Ordinal);

    internal static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(10);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    internal McpCatalogCache(IDataStore store, Func<McpRuntimeDefinition, McpDiagnostics, CancellationToken, Task<McpConnection>> connect, CancellationToken lifetime, TimeSpan? timeout = null)
    {
        this.store = store;
        this.connect = connect;
        this.lifetime = lifetime;
        // A null timeout falls back to ten seconds.
        this.timeout = timeout is { } wait ? wait : FetchTimeout;
    }

    /// <summary>
    /// List the server's catalogs, or share the attempt already under way for this server with this configuration.
    /// Passing the task that is to be replaced starts the attempt again.
    /// </summary>
    internal Task<McpCatalogFetch> FetchAsync(McpRuntimeDefinition definition, McpDiagnostics diagnostics, Task<McpCatalogFetch>? replacing = null)
    {
        string key = Key(definition);
        string fingerprint = Fingerprint(definition.Config);
        lock (gate)
        {
            if (fetches.TryGetValue(key, out var running) && running.Fingerprint == fingerprint)
            {
                // A caller that passes the very task now stored gets a new attempt; a caller
                // passing an older or different task still shares the current one, so two callers
                // retrying at once start only one new fetch.
                if (replacing is null || !ReferenceEquals(running.Fetch, replacing))
                {
                    return running.Fetch;
                }
            }

            // Starts on the thread pool so the caller never runs the connect step while holding
            // the gate. Any fetch for this key under another fingerprint is replaced, so an
            // attempt made with an older configuration is no longer shared.
            var fetch = Task.Run(() => RunAsync(definition, diagnostics, key, fingerprint));
            fetches[key] = (fingerprint, fetch);
            return fetch;
        }
    }

    /// <summary>
    /// Write the catalog for the server unless it is the same catalog as the one already saved.
    /// </summary>
    internal async Task SaveAsync(McpRuntimeDefinition definition, McpCachedCatalog catalog, McpDiagnostics diagnostics, CancellationToken cancellationToken)
    {
        string key = Key(definition);

        try
        {
            var existing = await ReadAsync(key, catalog.Fingerprint, cancellationToken).ConfigureAwait(false);
            // Skipping an unchanged catalog keeps the file's saved time at the first fetch that
            // produced this content.
            if (existing is not null && Same(existing, catalog))
            {
                return;
            }

            await WriteAsync(key, catalog, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            diagnostics.Log("client", ToolSourceLogLevel.Warning, $"Saving the listed catalogs failed: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private async Task<McpCatalogFetch> RunAsync(McpRuntimeDefinition definition, McpDiagnostics diagnostics, string key, string fingerprint)
    {
        bool signIn = false;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        deadline.CancelAfter(timeout);
        string? failure;

        try
        {
            var connection = await connect(definition, diagnostics, deadline.Token).ConfigureAwait(false);
            McpCachedCatalog catalog;
            await using (connection.ConfigureAwait(false))
            {
                // Tools are listed without the fallback below, so a failure here fails the whole
                // fetch, while resources, templates and prompts each fall back to an empty list.
                var tools = await connection.ListToolsAsync(deadline.Token).ConfigureAwait(false);
                catalog = new McpCachedCatalog(
                    fingerprint,
                    DateTimeOffset.UtcNow,
                    connection.Capabilities,
                    tools,
                    await ListAsync("Resources", connection.ListResourcesAsync, diagnostics, deadline.Token).ConfigureAwait(false),
                    await ListAsync("Resource templates", connection.ListResourceTemplatesAsync, diagnostics, deadline.Token).ConfigureAwait(false),
                    await ListAsync("Prompts", connection.ListPromptsAsync, diagnostics, deadline.Token).ConfigureAwait(false));
            }

            // Saved with the lifetime token, not the deadline, so a listing that finished just
            // before the timeout is still saved.
            await SaveAsync(definition, catalog, diagnostics, lifetime).ConfigureAwait(false);

            diagnostics.Log("client", ToolSourceLogLevel.Information,
                $"Fetched {definition.DisplayName}: {catalog.Tools.Count} tools, {catalog.Resources.Count} resources, {catalog.Templates.Count} resource templates and {catalog.Prompts.Count} prompts.");
            return new McpCatalogFetch(catalog, null);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Shutdown of the cache's lifetime ends the fetch as a cancellation instead of
            // reporting it as a timeout, and no saved catalog is read.
            throw;
        }
        catch (OperationCanceledException)
        {
            // The linked deadline fires both on the timeout and on the lifetime; the filter above
            // has already taken the lifetime case, so this one is the timeout.
            failure = $"The server did not answer the catalog fetch within {timeout.TotalSeconds:0.#} seconds.";
        }
        catch (McpAuthenticationRequiredException exception)
        {
            // The server needs a sign-in first, which is not an error.
            failure = exception.Message;
            signIn = true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            failure = exception is McpCatalogException
                ? exception.Message
                : McpFailureText.Describe(exception, diagnostics.Redact);
        }

        // When nothing was listed, the catalog saved last is returned with this failure beside it.
        McpCachedCatalog? previous = null;
        try
        {
            // Read with the lifetime token because the deadline may already have fired; only a
            // catalog saved under the same fingerprint comes back.
            previous = await ReadAsync(key, fingerprint, lifetime).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            diagnostics.Log("client", ToolSourceLogLevel.Warning, $"Reading the saved catalogs failed: {exception.GetType().Name}: {exception.Message}");
        }

        // A sign-in request is logged as information, every other failure as a warning.
        diagnostics.Log("client", signIn ? ToolSourceLogLevel.Information : ToolSourceLogLevel.Warning,
            previous is null
                ? $"Fetching the catalogs failed: {failure}"
                : $"Fetching the catalogs failed: {failure} The catalogs saved at {previous.FetchedAt.ToString("u", CultureInfo.InvariantCulture)} stay in use.");
        // Catalog and failure can both be set: a failed fetch still carries the catalog saved
        // last.
        return new McpCatalogFetch(previous, failure, signIn);
    }

    /// <summary>
    /// A server that did not answer for one listing keeps the names from the others.
    /// </summary>
    private static async Task<IReadOnlyList<T>> ListAsync<T>(string label, Func<CancellationToken, Task<IReadOnlyList<T>>> list, McpDiagnostics diagnostics, CancellationToken cancellationToken)
    {
        try
        {
            return await list(cancellationToken).ConfigureAwait(false);
        }
        catch (McpCatalogException exception)
        {
            diagnostics.Log("client", ToolSourceLogLevel.Warning, $"{label} are unavailable: {exception.Message}");
            return Array.Empty<T>();
        }
    }

    private async Task<McpCachedCatalog?> ReadAsync(string key, string fingerprint, CancellationToken cancellationToken)
    {
        string path = Path.Combine(await FolderAsync(cancellationToken).ConfigureAwait(false), key + ".json");
        if (!File.Exists(path))
        {
            return null;
        }

        await using var stream = File.OpenRead(path);
        var catalog = await JsonSerializer.DeserializeAsync<McpCachedCatalog>(stream, Json, cancellationToken).ConfigureAwait(false);
        // A file saved under another configuration reads as nothing, so a changed configuration
        // never shows the old server's catalog.
        return catalog is not null && catalog.Fingerprint == fingerprint ? catalog : null;
    }

    /// <summary>
    /// Replace the file through a partial file in the same folder, so that a write stopped halfway leaves the
    /// previous catalog in place.
    /// </summary>
    private async Task WriteAsync(string key, McpCachedCatalog catalog, CancellationToken cancellationToken)
    {
        string folder = await FolderAsync(cancellationToken).ConfigureAwait(false);
        string path = Path.Combine(folder, key + ".json");
        // A fresh name per write keeps two writers for the same key from sharing one partial file;
        // the last move wins.
        string partial = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            await using (var stream = File.Create(partial))
            {
                await JsonSerializer.SerializeAsync(stream, catalog, Json, cancellationToken).ConfigureAwait(false);
            }

            File.Move(partial, path, overwrite: true);
        }
        finally
        {
            // Runs after the move as well; by then the partial name no longer exists, and deleting
            // a missing file does not throw, so this only clears a write that stopped before the
            // move.
            File.Delete(partial);
        }
    }

    /// <summary>
    /// The catalogs folder in the store's user directory, created when it is missing.
    /// </summary>
    private async Task<string> FolderAsync(CancellationToken cancellationToken)
        => Directory.CreateDirectory(Path.Combine(await store.GetUserDirectoryAsync(cancellationToken).ConfigureAwait(false), "catalogs")).FullName;

    private static string Key(McpRuntimeDefinition definition)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(definition.Identity + "\n" + (definition.AccountId ?? string.Empty))));

    internal static string Fingerprint(McpServerConfig config)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(config))));

    /// <summary>
    /// The same catalog means the same fingerprint, server capabilities, tools, resources, templates and prompts; when
    /// it was fetched does not count.
    /// </summary>
    internal static bool Same(McpCachedCatalog left, McpCachedCatalog right)
        => JsonSerializer.Serialize(left with { FetchedAt = default }, Json) == JsonSerializer.Serialize(right with { FetchedAt = default }, Json);
}

/// <summary>
/// The capabilities this agent advertises to a server at initialise.
/// </summary>
internal sealed record McpClientCapabilities(bool Roots, bool Elicitation = false, bool Sampling = false, bool SamplingTools = false)
{
    /// <summary>
    /// Roots and elicitation, without sampling.
    /// </summary>
    internal static McpClientCapabilities Default { get; } = new(Roots: true, Elicitation: true);

    /// <summary>
    /// What the agent sends at initialise: only what it opts into.
    /// </summary>
    internal JsonObject ToInitialize()
    {
        var capabilities = new JsonObject();
        if (Roots)
        {
            // listChanged is announced whenever roots are, so the server may expect notices when
            // the roots change.
            capabilities["roots"] = new JsonObject { ["listChanged"] = true };
        }

        if (Elicitation)
        {
            capabilities["elicitation"] = new JsonObject { ["form"] = new JsonObject(), ["url"] = new JsonObject() };
        }

        if (Sampling)
        {
            // The tools member is sent only inside sampling; SamplingTools without Sampling sends
            // nothing.
            capabilities["sampling"] = SamplingTools ? new JsonObject { ["tools"] = new JsonObject() } : new JsonObject();
        }

        return capabilities;
    }
}
