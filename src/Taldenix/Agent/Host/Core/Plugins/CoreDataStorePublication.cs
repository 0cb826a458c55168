/*
 * Wraps a published core data store binding so that callers reach the store only through a lease.
 * InvokeAsync acquires a lease of the requested kind and runs the supplied call against the leased
 * handler. If no lease is granted, it throws CoreDataStoreUnavailableException naming the
 * generation's plugin, version and source.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PublishedCoreDataStore(
    PluginGenerationLifetime generation,
    PluginBinding<ICoreDataStore> binding,
    ImmutableArray<string> roles,
    (string Format, int Version) declared)
{
    internal ImmutableArray<string> Roles => roles;

    internal (string Format, int Version) Declared { get; } = declared;

    internal async Task<T> InvokeAsync<T>(
        PluginInvocationKind kind,
        Func<ICoreDataStore, CancellationToken, ValueTask<T>> call,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(call);
        using PluginBinding<ICoreDataStore>.Lease lease =
            binding.Acquire(kind) ?? throw new CoreDataStoreUnavailableException(
                new CandidateKey(generation.PluginId, generation.Version, generation.SourceLocation));
        // The linked token cancels the store call when either the caller gives up or the lease
        // lifetime ends, whichever happens first; the lease is disposed only after the awaited
        // call finishes.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lease.Lifetime);
        return await call(lease.Handler, linked.Token).ConfigureAwait(false);
    }
}

internal sealed class CoreDataStoreUnavailableException(CandidateKey candidate) : InvalidOperationException(
    $"The {candidate.PluginId} {candidate.Version} core is not available to the core data journal.");
