/*
 * Runs one host-tools service process after choosing the service platform for the current OS. If
 * it gains ownership of the service, it starts a control host wired to a HostToolsRouter,
 * publishes, and serves peers until control starts draining or the token is cancelled. Shutdown
 * stops accepting peers, then disposes the control host and joins peers. It exits the process with
 * 1 if that cleanup fails; otherwise it completes ownership and returns 0. Failing to gain
 * ownership returns 0 without serving, and any other exception is traced and returns 1.
 */
using System.Diagnostics;
using System.Text.Json;
using Taldenix.LocalServices;

namespace Taldenix.Inference.Connect.HostTools;

/// <summary>Backend service lifecycle for control and ordinary peer sessions.</summary>
internal static class HostToolsBackend
{
    /// <summary>
    /// Runs before the inner RunAsync's try block, so an unsupported OS throws
    /// PlatformNotSupportedException to the caller untraced.
    /// </summary>
    private static IServicePlatform CreatePlatform()
    {
        if (OperatingSystem.IsMacOS())
        {
            return new Taldenix.LocalServices.Platform.MacOS.ServicePlatform();
        }

        if (OperatingSystem.IsLinux())
        {
            return new Taldenix.LocalServices.Platform.Linux.ServicePlatform();
        }

        if (OperatingSystem.IsWindows())
        {
            return new Taldenix.LocalServices.Platform.Windows.ServicePlatform();
        }

        throw new PlatformNotSupportedException("The host-tools service runs on macOS, Linux and Windows.");
    }

    internal static Task<int> RunAsync(
        ServiceStart start,
        CancellationToken token = default)
    {
        return RunAsync(start, CreatePlatform(), token);
    }

    internal static async Task<int> RunAsync(
        ServiceStart start,
        IServicePlatform platform,
        CancellationToken token)
    {
        try
        {
            await using IServiceOwner? owner = await platform.TryOwnAsync(start, token).ConfigureAwait(false);
            // Null means ownership was not obtained, which is not treated as a failure.
            if (owner is null)
            {
                return 0;
            }

            var router = new HostToolsRouter();
            {
                await using var control = new ServiceControlHost(
                    owner.Epoch,
                    HostToolsProtocol.Operations,
                    router.HandleAsync,
                    owner.StagingPath,
                    timeProvider: null,
                    startupTimestamp: TimeProvider.System.GetTimestamp(),
                    connectionEnded: null);
                // The router and the control host refer to each other, so the back-reference is
                // set after construction and before the service is published.
                router.Control = control;
                await owner.PublishAsync(token).ConfigureAwait(false);
                // router.ReleaseAsync is passed as the release callback; it drops every route
                // registered under a given connection id.
                using var peers = new ServicePeerHost(owner, control, router.ReleaseAsync);
                try
                {
                    await control.Draining.WaitAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Termination begins at once; it does not select stages from the signal.
                }

                // Stages run in this order so that no new peer is accepted while control is
                // disposed and existing peers are joined.
                ServiceCleanupReport shutdown = await ServiceProcessShutdown.RunAsync(
                    [new ServiceCleanupStage("accept", _ => peers.StopAcceptingAsync()),
                     new ServiceCleanupStage("subscribers", async _ =>
                     {
                         await control.DisposeAsync().ConfigureAwait(false);
                         await peers.JoinPeersAsync().ConfigureAwait(false);
                     })]).ConfigureAwait(false);
                if (!shutdown.Succeeded)
                {
                    // A timed-out stream must not keep finalization waiting.
                    Environment.Exit(1);
                }
            }

            // Reached only after a successful shutdown, because a failed one exits the process.
            // CancellationToken.None keeps a cancelled token from skipping completion.
            await owner.CompleteAsync(CancellationToken.None).ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex)
        {
            Trace.TraceError("The host-tools service is unavailable. {0}", ex);
            return 1;
        }
    }
}
