using Taldenix.Agent.Host.Hosting;

namespace Taldenix.Agent.Host.Helper;

/// <summary>
/// The helper tool the host starts beside its own executable. It drives the helper platform it is
/// handed and holds no platform code of its own; this build carries the terminal mode, through which
/// the command providers start a program on a pseudo-terminal:
/// <c>Taldenix.Agent.Host.Helper terminal &lt;tty&gt; &lt;program&gt; [arguments…]</c>.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args is ["terminal", var tty, var program, .. var arguments])
            return HostingPlatform.CreateHelperPlatform().Terminal.AttachAndExec(tty, program, arguments);
        Console.Error.WriteLine("Usage: Taldenix.Agent.Host.Helper terminal <tty> <program> [arguments...]");
        return 2;
    }
}
