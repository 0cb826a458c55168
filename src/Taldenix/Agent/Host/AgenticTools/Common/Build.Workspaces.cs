using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// The workspace-grounding preamble shared by the builds tools: resolve a
/// workspace and hand back its discovered configuration.
/// </summary>
internal static class BuildWorkspaces
{
	/// <summary>Resolves the requested workspace and reads its configuration, or names why it could not.</summary>
	public static async Task<(WorkspaceConfiguration? Configuration, ToolDiagnostic? Diagnostic)> ConfigurationAsync(
		JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
	{
		// An explicit workspace field wins; otherwise the conversation's working directory is
		// used.
		var requested = ToolFields.OptionalText(input, "workspace")
			?? (await context.Files.GetSnapshotAsync(cancellationToken).ConfigureAwait(false)).WorkingDirectory;
		if (requested is null)
		{
			return (null, ToolErrors.InvalidInput("workspace",
				"is required, because this conversation has no working directory"));
		}

		var (path, diagnostic) = await CanonicalPath.ResolveCheckedAsync(
			context, "workspace", requested, ToolEffect.ReadFiles, cancellationToken).ConfigureAwait(false);
		if (path is null)
		{
			return (null, diagnostic);
		}

		// A null entry means the path resolved but nothing exists there; the requested path is
		// named, not the resolved one.
		if (path.Entry is null)
		{
			return (null, ToolErrors.Missing(requested));
		}

		if (path.Entry.Kind != FileEntryKind.Directory)
		{
			return (null, ToolErrors.InvalidInput("workspace", "must be a folder"));
		}

		try
		{
			var configuration = await BuildDiscovery.ReadConfigurationAsync(
				context.Files, path.Path, cancellationToken).ConfigureAwait(false);
			return (configuration, null);
		}
		catch (InvalidDataException exception)
		{
			// A malformed configuration file is reported as bad input naming the file, not as a
			// tool failure.
			return (null, ToolErrors.InvalidInput(".agent-ds/project.json", exception.Message));
		}
		catch (UnauthorizedAccessException)
		{
			// The denial names the configuration file below the resolved workspace, since the
			// folder itself passed the policy check.
			return (null, ToolErrors.Denied(Path.Combine(path.Path, ".agent-ds/project.json")));
		}
	}

	/// <summary>
	/// Resolves a file inside the grounded workspace, naming the paths the user's request used
	/// rather than the resolved ones.
	/// </summary>
	public static async Task<(string? Path, ToolDiagnostic? Diagnostic)> FileAsync(
		string field, string requested, string workspace,
		AgentToolExecutionContext context, CancellationToken cancellationToken)
	{
		var (path, diagnostic) = await CanonicalPath.ResolveCheckedAsync(
			context, field, requested, workspace, ToolEffect.ReadFiles,
			cancellationToken).ConfigureAwait(false);
		if (path is null)
		{
			return (null, diagnostic);
		}
		if (path.Entry is null)
		{
			return (null, ToolErrors.Missing(requested));
		}
		if (path.Entry.Kind != FileEntryKind.File)
		{
			return (null, ToolErrors.InvalidInput(field, "must be a file"));
		}

		return (path.Path, null);
	}
}
