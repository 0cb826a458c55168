/*
 * Runs the host-tools MCP server over stdio for the session and folder named by environment
 * variables, connecting to the service in the service directory beside the application's base
 * directory.
 */
using Taldenix.Inference.Connect.HostTools;
using Taldenix.LocalServices;
using ModelContextProtocol.Server;

var package = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "service"));
var folder = Environment.GetEnvironmentVariable("TALDENIX_HOST_TOOLS_FOLDER");
ConsoleCancelEventHandler cancel;
using (var interrupt = new CancellationTokenSource())
{
    cancel = (_, request) =>
    {
        // Marking the key press handled stops the process from terminating, so shutdown runs
        // through the token instead.
        request.Cancel = true;
        interrupt.Cancel();
    };
    Console.CancelKeyPress += cancel;
    try
    {
        await HostToolsMcpServer.RunAsync(
            new StdioServerTransport("taldenix-host-tools"),
            Environment.GetEnvironmentVariable("TALDENIX_HOST_TOOLS_SESSION"),
            folder,
            cancellationToken => HostToolsRuntime.ConnectAsync(
                package,
                new ServiceFolders(folder, null, true),
                cancellationToken),
            interrupt.Token);
    }
    catch (OperationCanceledException) when (interrupt.IsCancellationRequested)
    {
        // A host-requested shutdown; exit cleanly.
    }
    finally
    {
        // Unsubscribing before the token source is disposed keeps a later Ctrl+C from cancelling a
        // disposed source.
        Console.CancelKeyPress -= cancel;
    }
}
