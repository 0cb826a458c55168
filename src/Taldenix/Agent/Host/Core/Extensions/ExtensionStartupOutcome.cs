namespace Taldenix.Agent.Host.Core.Extensions;

/// <summary>
/// How an extension's launch ended: ready, a load-time failure, or a crash.
/// </summary>
public enum ExtensionStartupOutcome
{
    /// <summary>
    /// The extension loaded and is ready.
    /// </summary>
    Ready,
    LoadFailed,
    Crashed,
}
