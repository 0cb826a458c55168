// Stand-in for an MCP server, which is an outside program the MCP plugin starts over stdio. Made with the
// served ModelContextProtocol package: one tool (add) and the text files of one folder as resources.
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
// Standard output carries the protocol, so every log line goes to standard error.
builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
builder.Services.AddMcpServer().WithStdioServerTransport().WithTools<Tools>().WithResources<Notes>();
await builder.Build().RunAsync();

[McpServerToolType]
public sealed class Tools
{
    [McpServerTool(Name = "add"), Description("Adds two whole numbers.")]
    public static long Add(long a, long b) => a + b;
}

[McpServerResourceType]
public sealed class Notes
{
    /// <summary>The folder named by NOTES_FOLDER, whose text files the server offers.</summary>
    private static string Folder => Environment.GetEnvironmentVariable("NOTES_FOLDER") ?? Environment.CurrentDirectory;

    [McpServerResource(UriTemplate = "notes://{name}", Name = "note", MimeType = "text/plain"), Description("A text file of the notes folder.")]
    public static string Note(string name) => File.ReadAllText(Path.Combine(Folder, Path.GetFileName(name) + ".txt"));
}
