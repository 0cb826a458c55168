using System.Globalization;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Hosting;
using Taldenix.Agent.Host.Infrastructure;

namespace Taldenix.Agent.Host.Helper;

/// <summary>
/// The helper tool the host starts beside its own executable. It drives the helper platform it is
/// handed and holds no platform code of its own: the relaunch, verify and install modes the host's
/// relauncher and upgrade start, and the terminal mode, through which the command providers start a
/// program on a pseudo-terminal:
/// <c>Taldenix.Agent.Host.Helper terminal &lt;tty&gt; &lt;program&gt; [arguments…]</c>, and the askpass
/// mode, in which sudo runs it with its prompt under a launch's askpass channel
/// (<see cref="PosixAskpass"/>).
/// </summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args is [var prompt] && Environment.GetEnvironmentVariable(PosixAskpass.ChannelVariable) is { Length: > 0 } channel)
            return PosixAskpass.Answer(channel, prompt, Console.Out);
        HelperPlatform platform = HostingPlatform.CreateHelperPlatform();
        if (args is ["terminal", var tty, var program, .. var arguments])
            return platform.Terminal.AttachAndExec(tty, program, arguments);
        // The relauncher's form (HelperApplicationRelauncher): the parent id, then "open" with a bundle or "exec" with a program and its arguments.
        if (args is ["relaunch", var parent, "open" or "exec", var target, .. var rest] && int.TryParse(parent, NumberStyles.None, CultureInfo.InvariantCulture, out int parentId))
            return platform.Relauncher.WaitThenLaunch(parentId, args[2] == "open" ? RelaunchKind.Open : RelaunchKind.Exec, target, rest);
        // The host upgrade's forms (HelperHostUpgrade), in the order of HostInstall.
        if (args is ["verify", var candidate, var installed])
            return platform.Installer.Verify(candidate, installed, Console.Out);
        if (args is ["install", var pid, var destination, var staging, var build, var id, var status, var restorePoint]
            && int.TryParse(pid, NumberStyles.None, CultureInfo.InvariantCulture, out int parentPid) && Guid.TryParse(id, out Guid upgradeId))
            return platform.Installer.Install(new HostInstall(parentPid, destination, staging, build, upgradeId, status, restorePoint));
        Console.Error.WriteLine("Usage: Taldenix.Agent.Host.Helper terminal <tty> <program> [arguments...] | relaunch <pid> open|exec <target> [arguments...] | verify <candidate> <installed> | install <pid> <destination> <staging> <build> <id> <status> <restore point>");
        return 2;
    }
}
