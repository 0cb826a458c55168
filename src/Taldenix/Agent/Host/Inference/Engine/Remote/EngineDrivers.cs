using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Engines;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Engines;

namespace Taldenix.Agent.Host.Inference.Engine.Remote;

// Driver leases held for one remote engine launch.
internal sealed class EngineDrivers(
    IDriverLeases leases,
    IReadOnlyList<DriverCandidate> acquired,
    IReadOnlyList<DriverCandidate> offered)
{
    public IReadOnlyList<DriverCandidate> Offered => offered;

    // Starts the engine with every acquired lease. A failed launch releases
    // every lease before the failure is rethrown.
    public async Task<IEngineProcess> LaunchAsync(
        IEngineLauncher launcher,
        EngineLaunchRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            return await launcher.StartAsync(
                    request with { Leases = [.. acquired.Select(candidate => candidate.Lease)] },
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Sequential, not parallel: every lease held, including those this
            // attempt never consumed.
            foreach (var candidate in acquired)
            {
                // A failed release throws here, leaving the remaining leases unreleased and
                // replacing the launch failure.
                await leases.ReleaseAsync(candidate.Lease).ConfigureAwait(false);
            }
            throw;
        }
    }

    public static async Task<EngineDrivers> AcquireAsync(
        IDriverLeases leases,
        InferenceGenerationIdentity owner,
        string driverId,
        IReadOnlySet<DriverInstallKey>? only,
        CancellationToken cancellationToken)
    {
        var offers = await leases.AcquireCandidatesAsync(owner, driverId, cancellationToken).ConfigureAwait(false);
        // Offers are kept in cost order, filtered to `only`, and renumbered from
        // zero so `Order` counts contiguously over what is offered.
        var ordered = offers
            .OrderBy(candidate => candidate.Order)
            .Where(candidate => only is null || only.Contains(candidate.Install))
            .Select((candidate, order) => candidate with { Order = order })
            .ToArray();
        // Every acquired offer stays held for release, including those that `only` filtered out of
        // the offered list.
        return new EngineDrivers(leases, acquired: offers, offered: ordered);
    }
}
