namespace Taldenix.LocalServices;

/// <summary>
/// Process launch material resolved by the package publisher for one Taldenix wrapper invocation.
/// </summary>
/// <param name="ExecutablePath">Executable path for the command program.</param>
/// <param name="ExecutableSha256">Expected SHA-256 of the executable at <paramref name="ExecutablePath"/>.</param>
/// <param name="Arguments">Wrapper arguments passed to the child process.</param>
/// <param name="UserHome">User-configured home directory for the wrapper invocation.</param>
/// <param name="ScratchDirectory">Directory used for local service runtime state.</param>
public sealed record ServiceLaunchSpec(
    string ExecutablePath,
    string ExecutableSha256,
    IReadOnlyList<string> Arguments,
    string? UserHome,
    string? ScratchDirectory)
{
    /// <summary>
    /// Path where the child process writes its startup completion proof.
    /// </summary>
    public required string StartupOutputPath { get; init; }
}
