/*
 * Connects a client to the service named by a registration, launching the service when no
 * compatible peer answers. ConnectAsync repeats connect attempts under one deadline. Between
 * attempts it may reserve and start a launch attempt, then waits 100 ms. When the deadline passes,
 * it builds an exception from the last launch, an incompatible peer, or the elapsed deadline.
 * StopAsync asks a running peer to stop and waits until the platform reports it stopped. Each
 * public operation, and each exit observation, opens its own installation and disposes it.
 */
namespace Taldenix.LocalServices;

using Taldenix.LocalServices.Contracts;

public sealed class ServiceConnector : IServiceConnector
{
    private readonly IServicePlatform platform;
    private readonly ServiceRegistration registration;
    private readonly Action<ServiceLaunchObservation> observeLaunch;

    public ServiceConnector(IServicePlatform platform, ServiceRegistration registration,
        Action<ServiceLaunchObservation> observeLaunch)
    {
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(registration);
        ArgumentNullException.ThrowIfNull(observeLaunch);
        // The layout id must be non-blank, at most 128 characters and free of control characters.
        // The client-build digest must be exactly 64 hex characters, so a 63-character value or
        // one containing 'g' is rejected.
        if (!Enum.IsDefined(registration.Family) || registration.StoreId == Guid.Empty
            || string.IsNullOrWhiteSpace(registration.LayoutId)
            || registration.LayoutId.Length > 128
            || registration.LayoutId.Any(char.IsControl)
            || registration.ClientBuildDigest is not { Length: 64 } clientBuild
            || !clientBuild.All(Uri.IsHexDigit))
        {
            throw new ArgumentException(
                "A registered service requires family, store, layout and client-build identities.",
                nameof(registration));
        }
        ArgumentNullException.ThrowIfNull(registration.BuildArguments);
        this.platform = platform;
        this.registration = registration;
        this.observeLaunch = observeLaunch;
    }

    public async Task<IServiceSubscription> ConnectAsync(
        CancellationToken cancellationToken = default)
    {
        // The linked source is cancelled by the caller or by ConnectDeadline. The catch at the end
        // tells the two apart through the caller's own token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        deadline.CancelAfter(ServiceProtocol.ConnectDeadline);
        var installation = platform.OpenInstallation(registration);
        try
        {
            var observed = new List<ServiceLaunchObservation>();
            ServiceProtocolException? incompatible = null;
            try
            {
                while (true)
                {
                    deadline.Token.ThrowIfCancellationRequested();
                    ServiceSubscription? connected = null;
                    // A peer of another layout or build is not the target service: it is
                    // remembered as the reason if no service can be reached, and a launch of
                    // the target may still proceed.
                    try
                    {
                        connected = await TryConnectAsync(installation, deadline.Token)
                            .ConfigureAwait(false);
                        // Any attempt that ends without a version mismatch clears the remembered
                        // incompatibility, so only a mismatch from the latest attempt is reported.
                        incompatible = null;
                    }
                    catch (ServiceProtocolException exception)
                        when (exception.Code is ServiceErrorCode.ProtocolVersionUnsupported)
                    {
                        incompatible = exception;
                    }
                    if (connected is not null) return connected;
                    // Decisions other than JoinExisting and StartAttempt fall through to the delay
                    // and another connect attempt.
                    var reservation = await installation.TryReserveLaunchAsync(deadline.Token)
                        .ConfigureAwait(false);
                    // A JoinExisting reservation with no reachable peer ends the loop at once with
                    // the explanation instead of retrying.
                    if (reservation.Decision is ServiceLaunchDecision.JoinExisting)
                        throw await WhyNoServiceAsync(installation, observed, incompatible)
                            .ConfigureAwait(false);
                    if (reservation.Decision is ServiceLaunchDecision.StartAttempt)
                    {
                        // A StartAttempt decision is expected to carry an attempt id; the
                        // null-forgiving access throws if it does not.
                        var attempt = reservation.AttemptId!.Value;
                        try
                        {
                            using var packagePin = await installation.PinPreferredAsync(
                                deadline.Token).ConfigureAwait(false);
                            deadline.Token.ThrowIfCancellationRequested();
                            var launch = installation.Launch(packagePin, attempt);
                            observed.Add(launch);
                            // The observer receives the launch with its Completion replaced by
                            // ObserveExitAsync, so awaiting it also records the exit.
                            observeLaunch(launch with { Completion = ObserveExitAsync(launch) });
                        }
                        catch
                        {
                            // Any failure between reservation and a recorded launch marks the
                            // attempt as unsuccessful. CancellationToken.None lets the record be
                            // written even after the deadline fired; the original exception is
                            // then rethrown.
                            await installation.RecordExitAsync(attempt, false,
                                CancellationToken.None).ConfigureAwait(false);
                            throw;
                        }
                    }
                    // Back off while the peer is still starting instead of retrying in a storm.
                    await Task.Delay(100, deadline.Token)
                        .ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw await WhyNoServiceAsync(installation, observed, incompatible)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            installation?.Dispose();
        }
    }

    public async Task ResetCrashBudgetAsync(CancellationToken cancellationToken = default)
    {
        var installation = platform.OpenInstallation(registration);
        try
        {
            await installation.ResetCrashBudgetAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            installation?.Dispose();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        using (var installation = platform.OpenInstallation(registration))
        {
            ServiceSubscription? peer = null;
            // A service that is already draining is on its way down: there is nothing to ask.
            try { peer = await TryConnectAsync(installation, cancellationToken, false).ConfigureAwait(false); }
            catch (ServiceProtocolException exception) when (exception.Code is ServiceErrorCode.Draining) { }
            if (peer is not null)
            {
                await using (peer.ConfigureAwait(false))
                {
                    await peer.RequestStopAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        // Waiting happens after the installation is disposed and is keyed by the registration's
        // plugin data.
        await platform.WaitUntilStoppedAsync(ServiceInstaller.PluginDataOf(registration),
            cancellationToken).ConfigureAwait(false);
    }

    // Null when no peer answers, or when it fails before it can be used. A peer of another
    // layout, or of another build when the build is enforced, is reported as unsupported;
    // a peer that is not handed to its subscription is disposed.
    private async Task<ServiceSubscription?> TryConnectAsync(IServiceInstallation installation,
        CancellationToken cancellationToken, bool enforceBuild = true)
    {
        ServicePeer? peer = null;
        try
        {
            peer = await installation.TryConnectAsync(cancellationToken).ConfigureAwait(false);
            if (peer is null) return null;
            // The layout must always match; the build digest is compared only when enforced and a
            // required digest is registered.
            if (peer.Welcome.LayoutId != registration.LayoutId
                || (enforceBuild && registration.RequiredBuildDigest is { } required
                    && peer.Welcome.BuildDigest != required))
            {
                throw new ServiceProtocolException(
                    ServiceErrorCode.ProtocolVersionUnsupported);
            }
            var subscribing = peer;
            // Clearing peer before subscribing keeps the finally from disposing a peer already
            // handed to SubscribeAsync.
            peer = null;
            return await ServiceSubscription.SubscribeAsync(subscribing,
                cancellationToken).ConfigureAwait(false);
        }
        catch (ServiceProtocolException exception)
            when (exception.Code is ServiceErrorCode.AuthenticationFailed
                or ServiceErrorCode.StartupDeadlineElapsed)
        {
            // Authentication failure, a startup deadline reported by the peer and a closed stream
            // all count as no peer, so ConnectAsync goes on to reserve a launch.
            return null;
        }
        catch (EndOfStreamException)
        {
            return null;
        }
        finally
        {
            if (peer is not null) await peer.DisposeAsync().ConfigureAwait(false);
        }
    }

    // Explains why no service answered. The exception names the last launch and its startup
    // log; without any launch it is the incompatible peer or the elapsed deadline.
    private async Task<ServiceProtocolException> WhyNoServiceAsync(
        IServiceInstallation installation, List<ServiceLaunchObservation> observed,
        ServiceProtocolException? incompatible)
    {
        var last = observed.LastOrDefault();
        if (last is null) return incompatible
            ?? new ServiceProtocolException(ServiceErrorCode.StartupDeadlineElapsed);
        // A recorded failure counts only when its attempt and build match this launch;
        // anything else stays the generic failure naming the log.
        ServiceStartupFailure? failure = null;
        try
        {
            // The startup failure record is read only once the launch has ended. IO, access and
            // JSON errors are ignored so the generic message is produced instead.
            if (last.Completion.IsCompleted)
                failure = await installation.ReadStartupFailureAsync(
                    last.AttemptId, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or System.Text.Json.JsonException) { }
        // An ErrorCode that fails to parse or names no defined member falls back to
        // StartupDeadlineElapsed. For example, "9999" parses as a number but fails IsDefined.
        if (failure is not null && failure.AttemptId == last.AttemptId
            && failure.BuildDigest == last.BuildDigest)
            return new ServiceProtocolException(
                Enum.TryParse(failure.ErrorCode, out ServiceErrorCode recorded)
                    && Enum.IsDefined(recorded)
                    ? recorded : ServiceErrorCode.StartupDeadlineElapsed,
                $"The service failed during {failure.Stage}: {failure.Message} " +
                $"Startup log: {failure.OutputPath}") { StartupFailure = failure };
        // Exit details are shown only when the completion succeeded; a faulted or pending
        // completion reads as unobserved.
        string exit = last.Completion.IsCompletedSuccessfully
            ? $"exit code {last.Completion.Result.ExitCode}, signal {last.Completion.Result.Signal}"
            : "exit could not be observed";
        return new ServiceProtocolException(ServiceErrorCode.StartupDeadlineElapsed,
            $"The service startup attempt {last.AttemptId:D} did not reach readiness ({exit}). " +
            $"Startup log: {ServiceStartupFiles.OutputPath(registration.RuntimePath,
                last.AttemptId)}");
    }

    /// <summary>
    /// Awaits the real process exit, then records it through a fresh installation, since
    /// ConnectAsync's installation may already be disposed. An exit code of 0 counts as success and
    /// any other code as failure; the signal is not considered.
    /// </summary>
    private async Task<ServiceProcessExit> ObserveExitAsync(ServiceLaunchObservation launch)
    {
        var exit = await launch.Completion.ConfigureAwait(false);
        var installation = platform.OpenInstallation(registration);
        try
        {
            await installation.RecordExitAsync(launch.AttemptId,
                exit.ExitCode is 0).ConfigureAwait(false);
            return exit;
        }
        finally
        {
            installation?.Dispose();
        }
    }
}
