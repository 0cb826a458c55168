/*
 * Manages stored LLM connections by joining a provider catalog, a runtime that builds settings
 * managers, and a file-backed connection source. Creating or editing a connection first settles a
 * provider definition, display name and worker limit, then OpenAsync has the runtime build a
 * manager owner whose commit target writes changes back into the same file source. When opening
 * succeeds the owner travels inside the returned ProviderSettings; when it fails the owner is
 * disposed here.
 */
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Connections;

public sealed class ConnectionService
{
    private readonly LlmProviderCatalog catalog;
    private readonly ILlmRuntime runtime;
    private readonly FileLlmConnectionSource connections;
    public ConnectionService(LlmProviderCatalog catalog, 
        ILlmRuntime runtime, 
        FileLlmConnectionSource connections)
    {
        this.catalog = catalog;
        this.runtime = runtime;
        this.connections = connections;
    }
    public IReadOnlyList<LlmProviderDefinition> Providers => catalog.SupportedProviders;
    public Task<IReadOnlyList<StoredConnection>> ListConnectionsAsync(CancellationToken cancellationToken = default) => connections.ListAsync(cancellationToken);
    public async Task<StoredConnection> GetStoredAsync(string connectionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        // SingleOrDefault returns null when no connection matches and throws if two share the id.
        return (await connections.ListAsync(cancellationToken).ConfigureAwait(false))
            .SingleOrDefault(connection => connection.Id == connectionId);
    }
    public async Task<ProviderSettings> CreateSettingsAsync(LlmProviderDefinition definition, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // The id is the provider id, a dash and the first eight hex digits of a fresh GUID; for
        // provider id "abc" (length 3) the 36-character string is cut to 12, giving "abc-" plus
        // eight hex digits.
        var id = $"{definition.Id}-{Guid.NewGuid():N}"[..(definition.Id.Length + 9)];
        var name = new ConnectionName(await connections.FreeNameAsync(definition.DisplayName, cancellationToken).ConfigureAwait(false));
        // A new connection has no version, existing connection or model, and starts with a worker
        // limit of 4.
        return await this.OpenAsync(definition, new(SetupChangeIntent.Create, id, null), null, null, name, new ConnectionWorkerLimit(4), cancellationToken).ConfigureAwait(false);
    }
    public async Task<ProviderSettings> EditSettingsAsync(string connectionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        // Two lookups are needed: the loaded connection supplies the version and existing state,
        // while the stored record supplies provider, model, name and worker limit; if either is
        // missing the edit fails.
        var existing = await connections.GetConnectionAsync(connectionId, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException($"Connection '{connectionId}' no longer exists.");
        var stored = await this.GetStoredAsync(connectionId, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException($"Connection '{connectionId}' no longer exists.");
        var definition = this.catalog.SupportedProviders.SingleOrDefault(item => item.Id == stored.ProviderId) ?? throw new InvalidOperationException($"Provider '{stored.ProviderId}' is not available.");
        return await this.OpenAsync(definition, new(SetupChangeIntent.Edit, connectionId, existing.Version), existing, stored.ModelId, new ConnectionName(stored.DisplayName), new ConnectionWorkerLimit(stored.MaximumConcurrentWorkers), cancellationToken).ConfigureAwait(false);
    }
    private async Task<ProviderSettings> OpenAsync(LlmProviderDefinition definition, SetupConfigurationIdentity identity, LlmConnection existing, string modelId, ConnectionName name, ConnectionWorkerLimit workerLimit, CancellationToken cancellationToken)
    {
        var owner = await runtime.CreateSettingsManagerAsync(new SetupTarget(connections, definition, name, workerLimit), cancellationToken).ConfigureAwait(false);
        // The owner must not leak: on any failure it is disposed and the exception rethrown, and
        // on success disposing it becomes the job of whoever holds the ProviderSettings.
        try
        {
            var manager = await owner.Manager.OpenAsync(definition.Transport, identity, existing, modelId, cancellationToken).ConfigureAwait(false);
            return new ProviderSettings(owner, manager, definition, identity.Id, name, workerLimit);
        }
        catch
        {
            await owner.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
    public async Task SignOutAsync(string connectionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        await connections.SignOutAsync(connectionId, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Because this method is not async, a blank id throws straight to the caller, whereas in
    /// SignOutAsync the same check faults the returned task.
    /// </summary>
    public Task RemoveAsync(string connectionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        return connections.RemoveAsync(connectionId, cancellationToken);
    }
    /// <summary>
    /// Commit target handed to the runtime, holding the name, definition and worker limit chosen
    /// when the settings were opened.
    /// </summary>
    private sealed class SetupTarget : ISetupCommitTarget<LlmSetupChanges>
    {
        private FileLlmConnectionSource connections;
        private LlmProviderDefinition definition;
        private ConnectionName name;
        private ConnectionWorkerLimit workerLimit;

        public SetupTarget(FileLlmConnectionSource connections, LlmProviderDefinition definition, ConnectionName name, ConnectionWorkerLimit workerLimit)
        {
            this.connections = connections;
            this.definition = definition;
            this.name = name;
            this.workerLimit = workerLimit;
        }
        /// <summary>
        /// A null worker limit is sent to the file source as 0.
        /// </summary>
        public Task<SetupCommitResult> CommitAsync(LlmSetupChanges changes, CancellationToken cancellationToken = default) => connections.CommitSetupAsync(changes, name.Value, definition.Id, this.workerLimit.Limit ?? 0, cancellationToken);
    }
}
