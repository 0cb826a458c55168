using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

// Everything the file tools need from one host, bundled once.
internal sealed class FilesServices(ToolImplementation implementation, CursorStore cursors, TimeProvider time)
{
    public ToolImplementation Implementation { get; } = implementation;

    public CursorStore Cursors { get; } = cursors;

    public TimeProvider Time { get; } = time;

    // Maps a file-system failure to its diagnostic; any other error gives null.
    public static ToolDiagnostic? ReadFailure(Exception error, string target) => error switch
    {
        FileNotFoundException or DirectoryNotFoundException => ToolErrors.Missing(target),
        UnauthorizedAccessException => ToolErrors.Denied(target),
        IOException => ToolErrors.IoFailure(target, error.Message),
        _ => null,
    };

    // A refusal result that carries only the diagnostic.
    public AgentToolResult Refuse(AgentToolExecutionContext context, string target, ToolDiagnostic problem)
    {
        var label = string.IsNullOrEmpty(target) ? "request" : target;
        // Falls back to "request" as the target label when none was given; 32768 is the size
        // passed to the builder.
        var builder = new ToolResultBuilder(Implementation, context.AvailableTools, label, 32768)
        {
            Diagnostic = problem,
        };
        return builder.Build();
    }
}
