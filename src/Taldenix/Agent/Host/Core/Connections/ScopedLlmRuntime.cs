/*
 * Runs LLM provider operations, each inside its own async dependency-injection scope created from
 * the injected factory. Each call resolves LlmProviderService or LlmAgentProviderService from that
 * scope and forwards its arguments. Queries that return plain results dispose the scope once the
 * awaited call finishes. A settings manager or an agent session outlives the call, so its scope is
 * handed to a wrapper (OwnedLlmSettingsManager or the nested ScopedAgentSession) along with it. If
 * resolving or opening fails, the scope is disposed before the exception propagates.
 */
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Connect.LLM;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.CompilerServices;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>
/// The only state is the captured scope factory, so concurrent calls each get a separate scope and
/// share nothing through this class.
/// </summary>
internal sealed class ScopedLlmRuntime(IServiceScopeFactory scopes) : ILlmRuntime, ILlmAgentRuntime
{
    public async Task<LlmAccountUsageSnapshot> GetAccountUsageAsync(string connectionId, CancellationToken cancellationToken = default)
    {
        // await using disposes the scope after the provider's awaited result is produced, so
        // services resolved for this query do not outlive it.
        await using var scope = scopes.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<LlmProviderService>()
            .GetAccountUsageAsync(connectionId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> IsAuthenticatedAsync(string connectionId, CancellationToken cancellationToken = default)
    {
        await using var scope = scopes.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<LlmProviderService>()
            .IsAuthenticatedAsync(connectionId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<OwnedLlmSettingsManager> CreateSettingsManagerAsync(ISetupCommitTarget<LlmSetupChanges> target, CancellationToken cancellationToken = default)
    {
        // The token is not passed to CreateSettingsManager, so this check is the only point where
        // cancellation takes effect, and it runs before any scope exists.
        cancellationToken.ThrowIfCancellationRequested();
        // A plain var instead of await using, because on success the scope must stay alive with
        // the manager and is passed into OwnedLlmSettingsManager.
        var scope = scopes.CreateAsyncScope();
        try
        {
            var manager = scope.ServiceProvider.GetRequiredService<LlmProviderService>().CreateSettingsManager(target, null);
            return new OwnedLlmSettingsManager(manager, scope);
        }
        catch
        {
            // No wrapper exists yet to take the scope, so it is disposed here; the bare throw
            // rethrows the original exception with its stack trace intact.
            await scope.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task<IReadOnlyList<LlmModel>> ListModelsAsync(string connectionId, CancellationToken cancellationToken = default)
    {
        await using var scope = scopes.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<LlmProviderService>()
            .ListModelsAsync(connectionId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same per-call scope pattern as ListModelsAsync; the scope is gone before the caller receives
    /// the refreshed list.
    /// </summary>
    public async Task<IReadOnlyList<LlmModel>> RefreshModelsAsync(string connectionId, CancellationToken cancellationToken = default)
    {
        await using var scope = scopes.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<LlmProviderService>()
            .RefreshModelsAsync(connectionId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<LlmProviderCapabilities> GetCapabilitiesAsync(string connectionId, CancellationToken cancellationToken = default)
    {
        await using var scope = scopes.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<LlmProviderService>()
            .GetCapabilitiesAsync(connectionId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<LlmProviderCapabilities> GetModelCapabilitiesAsync(
        string connectionId,
        string modelId,
        CancellationToken cancellationToken = default
    )
    {
        await using var scope = scopes.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<LlmProviderService>()
            .GetModelCapabilitiesAsync(connectionId, modelId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Start and resume differ only in which provider method the delegate calls; both share the
    /// scope handling in OpenAgentSessionAsync.
    /// </summary>
    public Task<ILlmAgentSession> StartAgentSessionAsync(
        string connectionId,
        LlmAgentSessionOptions options,
        CancellationToken cancellationToken = default
    ) => OpenAgentSessionAsync(provider => provider.StartSessionAsync(connectionId, options, cancellationToken), cancellationToken);

    public Task<ILlmAgentSession> ResumeAgentSessionAsync(
        string connectionId,
        string threadId,
        LlmAgentResumeOptions options,
        CancellationToken cancellationToken = default
    ) => OpenAgentSessionAsync(
        provider => provider.ResumeSessionAsync(connectionId, threadId, options, cancellationToken),
        cancellationToken
    );

    /// <summary>
    /// The delegate receives the provider resolved from the new scope, so the session it opens
    /// depends on services that live exactly as long as that scope.
    /// </summary>
    private async Task<ILlmAgentSession> OpenAgentSessionAsync(
        Func<LlmAgentProviderService, Task<ILlmAgentSession>> open,
        CancellationToken cancellationToken
    )
    {
        // Checking first avoids creating and then disposing a scope for a request that was already
        // cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        var scope = scopes.CreateAsyncScope();
        try
        {
            // Awaited inside the try so that an exception from either resolving the provider or
            // opening the session reaches the catch that disposes the scope.
            var session = await open(scope.ServiceProvider.GetRequiredService<LlmAgentProviderService>())
                .ConfigureAwait(false);
            // From here the wrapper owns the scope; disposing the returned session is what
            // releases it.
            return new ScopedAgentSession(session, scope);
        }
        catch
        {
            await scope.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Every member forwards to the inner session unchanged; the only added behaviour is that
    /// disposal also tears down the scope the session was created in.
    /// </summary>
    private sealed class ScopedAgentSession(
        ILlmAgentSession session,
        AsyncServiceScope scope
    ) : ILlmAgentSession
    {
        /// <summary>
        /// Makes DisposeAsync idempotent: after the first call, later calls return without touching
        /// the session or scope again.
        /// </summary>
        private bool disposed;

        public string ThreadId => session.ThreadId;

        public string SessionId => session.SessionId;

        public Task<LlmAgentCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default) =>
            session.GetCapabilitiesAsync(cancellationToken);

        public Task<LlmAgentContextStatus> GetContextStatusAsync(
            LlmAgentTurnRequest? prospectiveTurn = null,
            CancellationToken cancellationToken = default
        ) => session.GetContextStatusAsync(prospectiveTurn, cancellationToken);

        public Task<LlmAgentContext> CaptureContextAsync(
            LlmAgentContextCaptureOptions? options = null,
            CancellationToken cancellationToken = default
        ) => session.CaptureContextAsync(options, cancellationToken);

        public Task<LlmRequestAccounting> MeasureContextAsync(
            LlmAgentContext proposedContext,
            CancellationToken cancellationToken = default
        ) => session.MeasureContextAsync(proposedContext, cancellationToken);

        public Task ReplaceContextAsync(
            LlmAgentContext context,
            long expectedRevision,
            CancellationToken cancellationToken = default
        ) => session.ReplaceContextAsync(context, expectedRevision, cancellationToken);

        public IAsyncEnumerable<LlmAgentEvent> ContinueTurnAsync(
            LlmAgentTurnContinuation continuation,
            CancellationToken cancellationToken = default
        ) => session.ContinueTurnAsync(continuation, cancellationToken);

        public LlmCompactionResponsibility CompactionResponsibility => session.CompactionResponsibility;

        public Task<LlmAgentCompactedEvent> CompactNowAsync(CancellationToken cancellationToken = default) =>
            session.CompactNowAsync(cancellationToken);

        /// <summary>
        /// Implemented as an iterator rather than a direct forward so that [EnumeratorCancellation]
        /// merges a token supplied through WithCancellation on this wrapper with the parameter, and
        /// that token reaches the inner enumeration.
        /// </summary>
        public async IAsyncEnumerable<LlmAgentEvent> RunTurnAsync(
            LlmAgentTurnRequest request,
            [EnumeratorCancellation] CancellationToken cancellationToken = default
        )
        {
            await foreach (var item in session.RunTurnAsync(request, cancellationToken)
                .WithCancellation(cancellationToken)
                .ConfigureAwait(false))
                yield return item;
        }

        public Task SteerAsync(
            string turnId,
            IReadOnlyList<LlmAgentContent> input,
            IReadOnlyList<LlmMessageAttachment> attachments,
            CancellationToken cancellationToken = default
        ) => session.SteerAsync(turnId, input, attachments, cancellationToken);

        public Task InterruptAsync(string turnId, CancellationToken cancellationToken = default) =>
            session.InterruptAsync(turnId, cancellationToken);

        /// <summary>
        /// Same re-yielding pattern as RunTurnAsync, so a token given to WithCancellation on this
        /// stream is passed to the inner ObserveAsync.
        /// </summary>
        public async IAsyncEnumerable<LlmAgentEvent> ObserveAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken = default
        )
        {
            await foreach (var item in session.ObserveAsync(cancellationToken)
                .WithCancellation(cancellationToken)
                .ConfigureAwait(false))
                yield return item;
        }

        public Task<IReadOnlyList<LlmAgentResource>> GetResourcesAsync(CancellationToken cancellationToken = default) =>
            session.GetResourcesAsync(cancellationToken);

        public Task<LlmAgentResourceOutput> ReadResourceOutputAsync(
            string resourceId,
            string? cursor,
            CancellationToken cancellationToken = default
        ) => session.ReadResourceOutputAsync(resourceId, cursor, cancellationToken);

        public Task<LlmAgentResourceStopStatus> StopResourceAsync(string resourceId, CancellationToken cancellationToken = default) =>
            session.StopResourceAsync(resourceId, cancellationToken);

        public async ValueTask DisposeAsync()
        {
            if (disposed)
                return;

            // Set before any await, so a second DisposeAsync issued while this one is still in
            // progress returns early instead of disposing twice.
            disposed = true;
            try
            {
                await session.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                // In finally so the scope is released even when session disposal throws; the
                // session goes first because it was built from services in this scope.
                await scope.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
