/*
 * Defines the runtime contract for LLM connections, keyed by connection id: account usage,
 * authentication checks, model listing and capability lookups. It also creates a settings manager
 * bound to a setup commit target. That manager comes back wrapped with an optional lifetime
 * object, which the caller disposes when finished.
 */
using System;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Inference.Contracts;

public interface ILlmRuntime : ILlmAgentRuntime
{
    Task<LlmAccountUsageSnapshot> GetAccountUsageAsync(string connectionId, CancellationToken cancellationToken = default);
    Task<bool> IsAuthenticatedAsync(string connectionId, CancellationToken cancellationToken = default);
    Task<OwnedLlmSettingsManager> CreateSettingsManagerAsync(
        ISetupCommitTarget<LlmSetupChanges> target,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LlmModel>> ListModelsAsync(string connectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Implementations that don't override this refresh by simply listing the models again.
    /// </summary>
    Task<IReadOnlyList<LlmModel>> RefreshModelsAsync(string connectionId, CancellationToken cancellationToken = default)
        => ListModelsAsync(connectionId, cancellationToken);

    Task<LlmProviderCapabilities> GetCapabilitiesAsync(string connectionId, CancellationToken cancellationToken = default);
    Task<LlmProviderCapabilities> GetModelCapabilitiesAsync(string connectionId, string modelId, CancellationToken cancellationToken = default);
}

public sealed record ConnectionModels(
    string ConnectionId,
    bool Listed,
    IReadOnlyList<ModelChoice> Models);

public sealed class OwnedLlmSettingsManager : IAsyncDisposable
{
    /// <summary>
    /// Null means there is nothing to release; it is also cleared after the first disposal.
    /// </summary>
    private IAsyncDisposable? lifetime;

    public OwnedLlmSettingsManager(LlmSettingsManager manager, IAsyncDisposable? lifetime)
    {
        this.lifetime = lifetime;
        Manager = manager;
    }

    /// <summary>
    /// DisposeAsync releases only the lifetime object, never this manager directly.
    /// </summary>
    public LlmSettingsManager Manager { get; }

    public ValueTask DisposeAsync()
    {
        // The atomic swap ensures repeated or concurrent disposal calls dispose the lifetime at
        // most once; later calls return a completed task.
        var current = Interlocked.Exchange(ref lifetime, null);
        return current?.DisposeAsync() ?? ValueTask.CompletedTask;
    }
}
