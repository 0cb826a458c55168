/*
 * Runs one probe: it acquires leases for the given driver, launches a probe process with them,
 * opens a JSON-RPC channel and sends the probe request with the offered candidates. A refused
 * request stops the process and is rethrown as a version or request exception. After an answer,
 * the engine is asked to shut down within the grace period and then stopped. The answer is
 * returned with the exit. Once opened, the channel is disposed whenever the method leaves.
 */
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Engines;
using Taldenix.Agent.Host.Inference.Engine.Protocol;
using StreamJsonRpc;

namespace Taldenix.Agent.Host.Inference.Engine.Remote;

/// <summary>
/// Starts one process, asks it what it offers, and stops it again.
/// </summary>
public static class RemoteBackendProbe
{
    /// <exception cref="RemoteEngineVersionException">The engine does not speak this protocol version.</exception>
    /// <exception cref="RemoteEngineRequestException">The engine refused the request.</exception>
    public static async Task<RemoteProbe> ProbeAsync(
        IEngineLauncher launcher,
        IDriverLeases drivers,
        string driverId,
        EngineLaunchRequest request,
        EngineProbe probe,
        RemoteEngineOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(drivers);
        ArgumentException.ThrowIfNullOrWhiteSpace(driverId);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(options);

        if (request.Purpose != EngineProcessPurpose.Probe)
        {
            throw new ArgumentException("A probe starts a probe process.", nameof(request));
        }

        // Both must arrive empty because the leases come from the acquisition below, and the
        // candidates are replaced with what that acquisition offered.
        if (request.Leases.Count > 0 || probe.Candidates.Count > 0)
        {
            throw new ArgumentException(
                "The probe acquires the driver candidates and their leases itself.",
                nameof(request));
        }

        var leases = await EngineDrivers.AcquireAsync(drivers, request.Owner, driverId, null, cancellationToken)
            .ConfigureAwait(false);
        probe = probe with { Candidates = leases.Offered };

        var process = await leases.LaunchAsync(launcher, request, cancellationToken).ConfigureAwait(false);
        await using var channel = EngineChannel.Open(process, null, options);

        EngineProbeResult result;
        try
        {
            result = await channel.InvokeAsync<EngineProbeResult>("engine/probe", probe, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (RemoteInvocationException error)
        {
            var exit = await channel.StopAsync(options.ShutdownGrace).ConfigureAwait(false);
            // Code -32011 becomes a version exception that carries the exit. Any other code
            // becomes a request exception without one, and its error data is read as a string only
            // for -32013.
            if (error.ErrorCode == -32011)
            {
                throw new RemoteEngineVersionException(error.Message, exit);
            }

            throw new RemoteEngineRequestException(
                error.ErrorCode,
                error.Message,
                error.ErrorCode == -32013 ? EngineChannel.ErrorData<string>(error) : null);
        }

        try
        {
            // The shutdown request is limited to ShutdownGrace on the configured clock, so a
            // silent engine cannot hold up the probe. StopAsync afterwards applies its own grace.
            using var limit = new CancellationTokenSource(options.ShutdownGrace, options.Time);
            await channel.InvokeAsync<EngineShutdownResult>("engine/shutdown", null, limit.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is OperationCanceledException or RemoteEngineException or RemoteInvocationException)
        {
            // The result that was wanted is in hand. The stop below ends the process either way.
        }

        // The exit collected here is returned with the probe answer, even when the shutdown
        // request above timed out or failed.
        return new RemoteProbe(result, await channel.StopAsync(options.ShutdownGrace).ConfigureAwait(false));
    }
}

/// <summary>
/// What a backend offered.
/// </summary>
/// <param name="Result">The candidates the engine kept.</param>
/// <param name="Exit">How the probe process ended.</param>
public sealed record RemoteProbe(EngineProbeResult Result, EngineExit Exit);
