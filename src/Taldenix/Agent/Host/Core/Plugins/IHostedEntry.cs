/*
 * Declares the internal contract for one hosted entry. It exposes its exported and shared
 * assemblies, its core service registration and its load context, and it offers initialize, retire
 * and release steps.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.Loader;

using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

internal interface IHostedEntry
{
    ImmutableArray<Assembly> Exports { get; }

    CoreServiceRegistration CoreServices { get; }

    Task<PublishedPluginGeneration> InitializeAsync(
        CandidateKey candidate,
        CancellationToken cancellationToken);

    /// <summary>
    /// The timeout bounds how long retirement may take.
    /// </summary>
    Task RetireAsync(TimeSpan timeout, bool applicationShutdown);

    /// <summary>
    /// Release hands back a WeakReference, whose IsAlive lets a caller see whether the released
    /// target has been collected.
    /// </summary>
    WeakReference Release();

    ImmutableArray<string> SharedAssemblies { get; }

    AssemblyLoadContext LoadContext { get; }
}
