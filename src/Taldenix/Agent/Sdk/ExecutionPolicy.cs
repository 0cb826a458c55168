namespace Taldenix.Agent.Sdk;

/// <summary>
/// Represents execution policy for a tool or command.
/// </summary>
public sealed record ExecutionPolicy(Taldenix.Agent.Sdk.PermissionMode Mode, Taldenix.Agent.Sdk.CommandSandboxLevel SandboxLevel, bool NetworkAllowed, IReadOnlyList<string> WritableRoots)
{
    /// <summary>
    /// Gets readable sandbox roots fixed before model reasoning begins.
    /// </summary>
    public IReadOnlyList<string> ReadableRoots { get; init; }

    /// <summary>
    /// Gets runner-managed writable roots added by trusted runner code during execution.
    /// </summary>
    public IReadOnlyList<string> ManagedWritableRoots { get; init; } = [];

    /// <summary>
    /// Gets paths the filesystem execution boundary must deny for writes.
    /// </summary>
    public IReadOnlyList<string> WriteDeniedRoots { get; init; } = [];
}
