namespace Taldenix.Agent.Host.Core.Drivers;

/// <summary>One installed driver variant as state is derived for the driver UI.</summary>
public enum DriverVariantState
{
    /// <summary>
    /// Ships with the application itself.
    /// </summary>
    Bundled,
    NotInstalled,
    Installing,
    Installed,
    UpdateAvailable,
    Removing,
    Failed,
}
/// <summary>
/// The stages of a driver install, in the order they run.
/// </summary>
public enum DriverInstallPhase
{
    Downloading,
    Verifying,
    Extracting,
    /// <summary>
    /// The extracted driver is put in place for use.
    /// </summary>
    Promoting,
}

/// <summary>
/// Host-side driver leases: candidates are leased for an inference generation owner and
/// released when that owner is done with them.
/// </summary>
public interface IDriverLeases
{
    /// <summary>
    /// The driver candidates for the given driver, leased for the owner.
    /// </summary>
    Task<IReadOnlyList<Taldenix.Agent.Host.Engines.DriverCandidate>> AcquireCandidatesAsync(
        Inference.InferenceGenerationIdentity owner,
        string driverId,
        CancellationToken cancellationToken);
    /// <summary>
    /// Every acquired lease must be released, once its owner is done with it.
    /// </summary>
    ValueTask ReleaseAsync(Taldenix.Agent.Host.Engines.DriverLeaseId lease);
    /// <summary>
    /// The runtime identifier under which drivers are chosen.
    /// </summary>
    string Rid { get; }
}
