using System.Runtime.ExceptionServices;
using Taldenix.Agent.Host.EngineHost;
using Taldenix.Agent.Host.Engines;
using Taldenix.Agent.Host.Hosting;

// The engine subprocess.
//
//   EngineHost <absolute path of the engine's entry assembly> <entry type> agentds-engine/1
//
// The third argument names the protocol dialect the parent speaks; only agentds-engine/1 is
// accepted.
//
// The entry is given the host's standard input, the protocol output and a cancellation token that
// is cancelled when standard input ends. Its return value becomes the process's exit status. An
// entry that cannot be found or loaded, or that throws, is reported on standard error and ends the
// process with its own exit status.
internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // A relative assembly path, a wrong argument count or any other dialect all end here with
        // Usage, before standard input is read or anything is loaded.
        if (args.Length != 3 || args[2] != "agentds-engine/1"
            || !Path.IsPathFullyQualified(args[0]))
        {
            await Console.Error.WriteLineAsync(
                "Usage: Taldenix.Agent.Host.EngineHost "
                + "<absolute entry assembly> <entry type> agentds-engine/1");

            return EngineHostExit.Usage;
        }

        var associated = Taldenix.Agent.Host.Hosting.HostingPlatform.CreateHostPlatform().TakeProtocolOutput();
        // Pumping begins now, so the deadline can run out while the entry is still loading.
        using var input = EngineInput.Start(
            Console.OpenStandardInput(), EngineHostLaunch.ShutdownDeadline);

        System.Reflection.MethodInfo entry;

        try
        {
            entry = EngineEntry.Find(args[0], args[1]);
        }
        catch (EngineEntryException exception)
        {
            await Console.Error.WriteLineAsync(exception.Message);

            return EngineHostExit.EntryInvalid;
        }

        // A null task from the entry fails the await and exits with EntryFailed.
        try
        {
            // The entry's result becomes the process's exit status.
            return await ((Task<int>)entry.Invoke(
                null,
                [ input.Stream, associated, input.Shutdown ])!).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Invoke wraps exceptions thrown before the entry's first await in
            // TargetInvocationException; unwrapping reports the entry's own exception.
            await Console.Error.WriteLineAsync(
                (exception is System.Reflection.TargetInvocationException thrown
                 && thrown.InnerException is not null ? thrown.InnerException : exception)
                    .ToString());

            return EngineHostExit.EntryFailed;
        }
        finally
        {
            await associated.DisposeAsync().ConfigureAwait(false);
        }
    }
}
