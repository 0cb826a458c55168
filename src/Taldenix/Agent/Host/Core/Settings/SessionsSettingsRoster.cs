using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Settings;

/// <summary>
/// The plugin's view of the host's projects and processing state, backed by the host's
/// <see cref="ICoreSessions"/> and its session events.
/// </summary>
public sealed class SessionsSettingsRoster : ISettingsRoster
{
    private readonly Func<ICoreSessions> _sessions;
    private readonly Func<ISessionEvents> _events;

    /// <summary>Backed by <paramref name="sessions"/> and <paramref name="events"/>, resolved per call.</summary>
    public SessionsSettingsRoster(Func<ICoreSessions> sessions, Func<ISessionEvents> events)
    {
        _sessions = sessions;
        _events = events;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Guid>> ListProjectsAsync(CancellationToken cancellationToken = default)
    {
        List<Guid> identifiers = [];
        // Only identifiers are kept, in the order the sessions service returns them. An empty
        // project list yields an empty list.
        identifiers.AddRange((await _sessions().ListProjectsAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false)).Select(static project => project.Id));
        return identifiers;
    }

    /// <inheritdoc />
    public async ValueTask<IAsyncDisposable> SubscribeAsync(Func<CancellationToken, ValueTask> changed,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(changed);

        // Both factories are resolved on every call, so each subscription binds to the events
        // instance current at that moment.
        ISessionEvents events = _events();

        // Either side moving reports through the one callback. Disposing the result tears down both.
        IAsyncDisposable projects = await events.SubscribeProjectsAsync(
            (_, token) => changed(token), cancellationToken).ConfigureAwait(false);
        // The project subscription already exists here, so if the run-state subscription fails or
        // is cancelled it must be released before the exception propagates, or it would keep
        // calling back with no owner.
        try
        {
            IAsyncDisposable runs = await events.CompleteStates.SubscribeChangesAsync(changed, cancellationToken)
                .ConfigureAwait(false);
            return new Both(projects, runs);
        }
        catch
        {
            await projects.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Combines the two subscriptions so that the caller holds a single handle. Projects are torn
    /// down before run states.
    /// </summary>
    private sealed class Both : IAsyncDisposable
    {
        private readonly IAsyncDisposable _first;
        private readonly IAsyncDisposable _second;

        public Both(IAsyncDisposable first, IAsyncDisposable second)
        {
            _first = first;
            _second = second;
        }

        public async ValueTask DisposeAsync()
        {
            // If the first disposal throws, the second never runs.
            await _first.DisposeAsync().ConfigureAwait(false);
            await _second.DisposeAsync().ConfigureAwait(false);
        }
    }
}
