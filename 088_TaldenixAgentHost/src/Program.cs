using System.Runtime.Versioning;
using Taldenix.Agent.Host.Hosting;
using Taldenix.Agent.Host.Infrastructure;

namespace Taldenix.Agent.Host.Helper;

/// <summary>
/// The helper tool the host starts beside its own executable. It drives the helper platform it is
/// handed and holds no platform code of its own; this build carries the terminal mode, through which
/// the command providers start a program on a pseudo-terminal:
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
        if (args is ["terminal", var tty, var program, .. var arguments])
            return HostingPlatform.CreateHelperPlatform().Terminal.AttachAndExec(tty, program, arguments);
        Console.Error.WriteLine("Usage: Taldenix.Agent.Host.Helper terminal <tty> <program> [arguments...]");
        return 2;
    }
}
