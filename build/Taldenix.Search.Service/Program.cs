/*
 * Runs the search service executable in one of two modes. With exactly "--write-store-schema
 * <path>", it writes a JSON file listing the store's known migration names and exits with 0.
 * Otherwise it reads nine option/value pairs into a ServiceStart. It then hands that, the platform
 * from ServiceComposition and a SearchInference factory to SearchBackend.RunAsync, whose result
 * becomes the exit code. Missing or malformed arguments are traced to standard error and yield
 * exit code 2.
 */
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Platform;
using Taldenix.Search.Service;
using Taldenix.Search.Service.Processing;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;

internal class Program
{
    #region Methods (1)

    // Private Methods (1) 

    private static async Task<int> Main(string[] args)
    {
        if (args is { Length: 2 } && args[0] == "--write-store-schema")
        {
            var schemaPath = args[1];
            using var context = new MemoryDesignContextFactory().CreateDbContext([]);
            // Duplicates are removed and names sorted ordinally, so the written list does not
            // depend on the order GetMigrations reports them in.
            var migrations = context.Database.GetMigrations()
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToArray();
            await File.WriteAllBytesAsync(
                schemaPath,
                JsonSerializer.SerializeToUtf8Bytes(
                    new { engine = "postgresql", knownMigrations = migrations }));
            return 0;
        }
        // The listener is attached only after the schema branch, so schema mode writes no trace
        // output.
        Trace.Listeners.Add(new TextWriterTraceListener(Console.Error));
        Trace.AutoFlush = true;
        // Eighteen arguments are nine name/value pairs; any other count is rejected before
        // parsing.
        if (args.Length is not 18)
        {
            Trace.TraceError("The search service launch arguments are incomplete.");
            return 2;
        }
        try
        {
            // Pair i reads the name from args[2i] and the value from args[2i+1]; for example, i =
            // 4 reads args[8] and args[9]. A repeated name makes ToDictionary throw
            // ArgumentException. An unexpected name leaves a required key missing, which throws
            // KeyNotFoundException when read below. Both end in exit code 2.
            var options = Enumerable.Range(0, 9).ToDictionary(
                i => args[i * 2], i => args[i * 2 + 1], StringComparer.Ordinal);
            var start = new ServiceStart(
                Enum.Parse<ServiceFamily>(options["--family"]),
                Guid.Parse(options["--store-id"]),
                options["--layout-id"],
                options["--runtime-path"],
                options["--store-path"],
                options["--package-cache-path"],
                options["--build-digest"],
                Guid.Parse(options["--attempt-id"]),
                options["--model-path"]);
            // Inference is created on demand from a model path that the backend supplies, rather
            // than being loaded here.
            Func<string, SearchInference> createInference = Model => SearchInference.Create(Model);
            return await SearchBackend.RunAsync(start, ServiceComposition.Create(), createInference);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or KeyNotFoundException)
        {
            Trace.TraceError("The search service launch arguments are invalid. {0}", ex);
            return 2;
        }
    }
    #endregion Methods
}
