/*
 * Imports a legacy search store from command-line paths and owner identity, then stops the Memory
 * service. Options are parsed and checked first, with exit code 2 on bad input. A probe then
 * decides whether there is anything to import, and only then is the store prepared and committed.
 * The `stage` and `committed` locals track progress, so one catch block can report where it
 * failed. A failure after a commit still counts as an import.
 */
using Taldenix.LocalServices;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        string[] names =
        [
            "--plugin-data", "--model-files", "--owner-plugin", "--owner-version", "--owner-fingerprint"
        ];
        Dictionary<string, string> values;
        try
        {
            // Options must come as exactly five name/value pairs in this order of pairing, so ten
            // arguments in all.
            if (args.Length != names.Length * 2)
                throw new ArgumentException("Every option takes one value.");
            // A repeated option name makes ToDictionary throw ArgumentException, which the catch
            // below turns into exit code 2.
            values = Enumerable.Range(0, names.Length)
                .ToDictionary(i => args[i * 2], i => args[i * 2 + 1], StringComparer.Ordinal);
            // An unknown option name with the right count still fails here, because one of the
            // required names is then absent.
            if (names.Any(name => !values.ContainsKey(name) || string.IsNullOrWhiteSpace(values[name])))
                throw new ArgumentException("An option is missing.");
        }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine("memory-import: invalid arguments (" + exception.Message +
                "). Usage: " + string.Join(' ', names.Select(name => name + " <value>")));
            return 2;
        }
        var folders = new ServiceFolders(values["--plugin-data"], values["--model-files"], true);
        var storeRequest = new SearchStoreOpenRequest(
            Guid.NewGuid(),
            null,
            values["--owner-plugin"],
            values["--owner-version"],
            values["--owner-fingerprint"],
            false)
        {
            ImportLegacyStore = true
        };
        // `stage` names the step in progress for failure messages. `committed` becomes true only
        // once CommitAsync returns.
        string stage = "probe";
        bool committed = false;
        try
        {
            SearchStoreEvidence probe = await SearchClientRuntime.ProbeStoreOpeningAsync(
                folders,
                new SearchStoreProbeRequest(
                    storeRequest.OperationId,
                    null,
                    null,
                    storeRequest));
            // Only LegacyExisting goes on to import. Unreadable exits with 1, and every other kind
            // exits with 0 as having nothing to do.
            if (probe.Kind != SearchStoreImageKind.LegacyExisting)
            {
                if (probe.Kind == SearchStoreImageKind.Unreadable)
                {
                    Console.Error.WriteLine("memory-import: failed at " + stage + ": " +
                        (probe.ErrorCode ?? "Unknown"));
                    return 1;
                }
                Console.WriteLine($"memory-import: nothing to import ({probe.Kind}).");
                return 0;
            }

            stage = "prepare";
            // `await using` disposes the opening when the block exits, whether the commit
            // succeeded or threw.
            await using (SearchStoreOpening opening = await SearchClientRuntime.PrepareStoreAsync(
                folders,
                storeRequest))
            {
                stage = "commit";
                await opening.CommitAsync();
                committed = true;
            }
            stage = "stop";
            // The stop request reuses the folders but turns off CreateIfMissing and drops the
            // model files path.
            await SearchClientRuntime.StopServiceAsync(folders with
            {
                CreateIfMissing = false,
                ModelFiles = null
            });
            Console.WriteLine("memory-import: imported.");
            return 0;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException)
        {
            // The reason uses the protocol code or evidence error code when the exception carries
            // one, and the exception type name otherwise.
            string reason = exception switch
            {
                ServiceProtocolException protocol => protocol.Code.ToString(),
                SearchStoreOpeningException opening => opening.Evidence.ErrorCode ?? nameof(SearchStoreOpeningException),
                _ => exception.GetType().Name
            };
            // Once committed, the import stands, so a later failure is only reported and the exit
            // code stays 0.
            if (committed)
            {
                Console.Error.WriteLine("memory-import: imported; the Memory service did not stop (" +
                    reason + ")");
                return 0;
            }
            Console.Error.WriteLine("memory-import: failed at " + stage + ": " + reason);
            return 1;
        }
    }
}
