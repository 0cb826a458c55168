/*
 * Starts an extension's separate host process for one plugin generation and publishes the
 * generation only after that process reports ready. InitializeAsync holds a startup invocation
 * from the generation while it resolves the launcher, starts the process and waits for the startup
 * result. Load failures and other non-ready outcomes are thrown instead of published. Once the
 * process is ready, a background observer waits for its crash signal and passes the message to
 * CrashHandler. RetireAsync gives the generation a teardown that stops and disposes the same
 * process that startup stored.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.Loader;
using Serilog;
using Taldenix.Agent.Host.Core.Extensions;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Runs one extension generation: the extension's own host process is started from its folder,
/// the generation is published once the extension reports ready, a crash after that is handed to
/// the crash handler, and retirement stops the process. An extension loads no assembly here.
/// </summary>
internal sealed class ExtensionEntrypoint(
    PluginGenerationLifetime generation,
    PluginServiceBindings services,
    PluginManifest manifest,
    string directory,
    PluginPublicationState publication,
    ExtensionLaunchers launchers,
    CoreSettings settings,
    IHostSettings? turnContext,
    TimeProvider time,
    ILogger logger) : IHostedEntry
{
    /// <summary>
    /// Set by InitializeAsync as soon as the process starts. Retirement reads it and does nothing
    /// while it is still null.
    /// </summary>
    private ExtensionProcess? process;

    /// <summary>Told the crash message when the extension's process ends after it was ready.</summary>
    internal Action<string>? CrashHandler { get; set; }

    public ImmutableArray<Assembly> Exports => [];
    public CoreServiceRegistration CoreServices => services.CoreServices!;
    public ImmutableArray<string> SharedAssemblies => [];
    public AssemblyLoadContext LoadContext => null!;

    public async Task<PublishedPluginGeneration> InitializeAsync(CandidateKey candidate, CancellationToken cancellationToken)
    {
        // TryEnter fails once retirement has begun, so a retiring generation never starts a
        // process. The invocation is released at the end of the using block, after the startup
        // result is known.
        if (!generation.TryEnter(PluginInvocationKind.Startup, out var invocation))
            throw new InvalidOperationException("The plugin generation is retiring.");
        using (invocation)
        {
            var host = await launchers.HostAsync(manifest, directory, cancellationToken).ConfigureAwait(false);
            // The generation's DisableSelfAsync is handed to the process as a callback.
            process = ExtensionProcess.Start(host, directory, manifest, services, generation.DisableSelfAsync,
                turnContext!, time, logger, ExtensionProcessTimings.Default);
            // The process field is already set before this wait, so if cancellation abandons the
            // wait, retirement can still stop the process.
            var startup = await process.Startup.WaitAsync(cancellationToken).ConfigureAwait(false);
            switch (startup.Outcome)
            {
                case ExtensionStartupOutcome.Ready:
                    break;
                // Only a load failure that carries details becomes ExtensionLoadFailedException.
                // Without details it falls through to the default case and its message.
                case ExtensionStartupOutcome.LoadFailed when startup.LoadFailure is { } failure:
                    throw new ExtensionLoadFailedException(failure);
                default:
                    throw new InvalidOperationException(startup.Message ?? $"The extension {manifest.Id} did not start.");
            }
        }
        // Crash observation begins only after Ready and after the startup invocation is released.
        // The task is not awaited, so the handler runs whenever the process ends.
        _ = ObserveCrashAsync(process);
        return services.PrepareExtensionPublication(candidate, generation, publication);
    }

    public Task RetireAsync(TimeSpan timeout, bool applicationShutdown)
    {
        // The first callback has no work. The second stops the process within the same timeout and
        // then disposes it.
        PluginRetirement retirement = generation.BeginRetirement(timeout, publication, applicationShutdown,
            _ => ValueTask.CompletedTask,
            async _ =>
            {
                if (process is { } running)
                {
                    await running.StopAsync(timeout).ConfigureAwait(false);
                    await running.DisposeAsync().ConfigureAwait(false);
                }
            });
        return retirement.Completion;
    }

    /// <summary>
    /// Nothing collectible was loaded, so the weak reference points at nothing.
    /// </summary>
    public WeakReference Release() => new(null);

    private async Task ObserveCrashAsync(ExtensionProcess running)
    {
        var message = await running.Crashed.ConfigureAwait(false);
        logger.Warning("The extension {ExtensionId} stopped unexpectedly: {Message}", manifest.Id, message);
        CrashHandler?.Invoke(message);
    }
}
