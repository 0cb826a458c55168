namespace Taldenix.Agent.Host.Core.Drivers;

/// <summary>
/// The host's named support verdict for one driver variant on this machine: whether it can run,
/// what is missing when it cannot, and what was detected that decided it.
/// </summary>
public sealed record DriverSupport(bool Supported, string? Missing, string? Detected)
{
    public static DriverSupport Yes(string? detected = null) => new(true, null, detected);

    public static DriverSupport No(string missing, string? detected = null) => new(false, missing, detected);
}
