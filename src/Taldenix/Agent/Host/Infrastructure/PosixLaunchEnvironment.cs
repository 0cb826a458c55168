using System.Diagnostics;
using System.Runtime.Versioning;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// The environment of a POSIX launch: the plan's changes (PATH, the request's variables, TMPDIR at
/// the scratch folder), then those of the launch's askpass.
/// </summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
internal static class PosixLaunchEnvironment
{
    internal static void ApplyEnvironment(SandboxLaunchPlan plan, ProcessStartInfo start, AskpassLaunch? askpass = null)
    {
        foreach (var (name, value) in plan.EnvironmentChanges(["TMPDIR"]))
            start.Environment[name] = value;
        foreach (var (name, value) in askpass?.Environment ?? [])
            start.Environment[name] = value;
    }
}
