/*
 * Declares how callers list project ids for settings and register an async change callback,
 * receiving an async-disposable handle for that registration.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Core.Settings;

public interface ISettingsRoster
{
    Task<IReadOnlyList<Guid>> ListProjectsAsync(CancellationToken cancellationToken = default);

    ValueTask<IAsyncDisposable> SubscribeAsync(Func<CancellationToken, ValueTask> changed, CancellationToken cancellationToken = default);
}
