/*
 * Entry point that turns sixteen flag-and-value arguments into a service start, then makes the
 * process main thread a work loop. The backend runs on a pool thread while the main thread
 * executes each action queued on the shared collection, in order, until the backend finishes and
 * marks the collection complete. The exit code is the backend's result, 2 for a wrong argument
 * count, or 1 for any exception.
 */
using Taldenix.Chromium.Service.Platform;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;
using Taldenix.LocalServices.Platform.MacOS;
using System.Collections.Concurrent;
using Taldenix.Chromium.Contracts;
using Taldenix.Chromium.Service.Platform.MacOS;
using System.Diagnostics;

namespace Taldenix.Chromium.Service;

/// <summary>
/// Starts the Chromium service process and runs the work queued for its main thread.
/// </summary>
internal static class Program
{
    private static int Main(string[] arguments)
    {
        try
        {
            // Sandbox-info arguments are removed only for parsing; the runtime still receives the
            // full, unfiltered arguments below.
            var args = arguments
                .Where(value => !value.StartsWith(
                    "--taldenix-sandbox-info=",
                    StringComparison.Ordinal))
                .ToArray();
            // Eight flag-value pairs are expected; any other count returns 2 before anything is
            // parsed.
            if (args.Length != 16)
            {
                return 2;
            }

            // Pair i takes args[2i] as the flag and args[2i+1] as its value. A repeated flag makes
            // ToDictionary throw, and a missing flag makes the lookups below throw; both end in
            // exit code 1.
            var values = Enumerable.Range(0, 8).ToDictionary(
                i => args[i * 2],
                i => args[i * 2 + 1],
                StringComparer.Ordinal);
            var start = new ServiceStart(
                Enum.Parse<ServiceFamily>(values["--family"]),
                Guid.Parse(values["--store-id"]),
                values["--layout-id"],
                values["--runtime-path"],
                values["--store-path"],
                values["--package-cache-path"],
                values["--build-digest"],
                Guid.Parse(values["--attempt-id"]));
            using var main = new BlockingCollection<Action>();
            var runtime = new ChromiumRuntime(
                ServiceComposition.CreateChromium(),
                arguments,
                main);
            using (runtime)
            {
                var exit = Task.Run(async () =>
                {
                    try
                    {
                        return await ChromiumBackend.RunAsync(
                            start,
                            ServiceComposition.Create(),
                            runtime);
                    }
                    finally
                    {
                        // Completing the queue ends the consuming loop below even when the backend
                        // faults, so the main thread cannot wait forever.
                        main.CompleteAdding();
                    }
                });
                foreach (var action in main.GetConsumingEnumerable())
                {
                    action();
                }
                // Rethrows a backend exception, which the catch turns into exit code 1.
                return exit.GetAwaiter().GetResult();
            }
        }
        catch (Exception exception)
        {
            Trace.TraceError("The Chromium service failed. {0}", exception);
            return 1;
        }
    }
}
