using Taldenix.Agent.Extensions.Protocol;

namespace Taldenix.Agent.Host.Core.Extensions;

/// <summary>
/// How an extension's start ended, with the reason when it did not become ready and, for a load
/// failure, what the extension host reported.
/// </summary>
public sealed record ExtensionStartup(ExtensionStartupOutcome Outcome, string? Message, LoadFailedParams? LoadFailure);

/// <summary>How long an extension may take to become ready, and how often a ready one is pinged.</summary>
public sealed record ExtensionProcessTimings(TimeSpan Startup, TimeSpan PingInterval)
{
    public static ExtensionProcessTimings Default { get; } = new(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(15));
}
