namespace Taldenix.Agent.Sdk;

/// <summary>
/// Captured result of a hosted subprocess.
/// </summary>
public sealed record ProcessRunResult(
    ProcessExit Exit,
    byte[] Output,
    byte[] Errors,
    bool TimedOut = false);
