/*
 * An agent tool that parses JSON input with a required path and optional viewMode, line and page,
 * and asks the opener to show that file for the calling conversation's project and owner. An
 * unknown or missing viewMode falls back to the default mode, and parse errors such as a missing
 * path or a non-integer line come back as tool errors rather than exceptions.
 */
using Taldenix.Agent.Sdk;
using Taldenix.FileViewer.Contracts;
using System.Text.Json;

namespace Taldenix.Agent.Plugins.FileViewer;

public sealed class OpenFileTool(ViewerOpener opener) : IAgentToolHandler {
	public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input,
		AgentToolExecutionContext context,
		CancellationToken cancellationToken) {
		try {
			// For a JSON null path, GetString gives null, which is passed on unchanged.
			string? path = input.GetProperty("path").GetString();
			string? mode = input.TryGetProperty("viewMode", out JsonElement modeElement)
				? modeElement.GetString()
				: null;
			FileViewMode viewMode = mode switch {
				"source" => FileViewMode.Source,
				"preview" => FileViewMode.Preview,
				_ => FileViewMode.Default
			};
			int? line = input.TryGetProperty("line", out JsonElement lineElement)
				? lineElement.GetInt32()
				: null;
			int? page = input.TryGetProperty("page", out JsonElement pageElement)
				? pageElement.GetInt32()
				: null;
			FileOpenRequest request = new(new ConversationFileOrigin(context.ProjectId, context.Owner), path, line,
				viewMode, page);
			ViewerOpenResult result = await opener.OpenAsync(request, context.OriginatingSessionId, cancellationToken)
				.ConfigureAwait(false);
			if (!result.Opened)
				return AgentToolResult.Error(result.Diagnostic ?? "File unavailable.");
			// A staged result reports that the panel is pending, and the opener's note, if any,
			// follows the message.
			string message = result.Staged
				? "File prepared; the viewer panel is pending shell availability."
				: "Opened " + result.Path;
			return AgentToolResult.Ok(result.Note is null ? message : message + ". " + result.Note);
		} catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
			or KeyNotFoundException or FormatException or OverflowException) {
			return AgentToolResult.Error(exception.Message);
		}
	}
}
