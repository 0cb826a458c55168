/*
 * Parses sixteen launch arguments as eight flag and value pairs into a ServiceStart and runs the
 * host-tools backend with it. The backend's result becomes the process exit code, and malformed
 * arguments give exit code 2.
 */
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;
using Taldenix.Inference.Connect.HostTools;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

internal class Program
{
    private static async System.Threading.Tasks.Task<int> Main(string[] args)
    {
        if (args.Length != 16)
        {
            return 2;
        }

        try
        {
            // Pairs are positional: args[0] is a flag and args[1] its value, args[2] the next
            // flag, and so on. A repeated flag makes ToDictionary throw ArgumentException, which
            // is caught below.
            var options = Enumerable.Range(0, 8).ToDictionary(
                i => args[i * 2],
                i => args[i * 2 + 1],
                StringComparer.Ordinal);
            // A missing flag throws KeyNotFoundException, an unknown family name throws
            // ArgumentException, and a bad Guid throws FormatException.
            var start = new ServiceStart(
                Enum.Parse<ServiceFamily>(options["--family"]),
                Guid.Parse(options["--store-id"]),
                options["--layout-id"],
                options["--runtime-path"],
                options["--store-path"],
                options["--package-cache-path"],
                options["--build-digest"],
                Guid.Parse(options["--attempt-id"]));
            return await HostToolsBackend.RunAsync(start);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or KeyNotFoundException)
        {
            Trace.TraceError("The host-tools service launch arguments are invalid. {0}", ex);
            return 2;
        }
    }
}
